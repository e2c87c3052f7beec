/*
 * Flag values for menu entries, so a set of options can be combined into one value with bitwise
 * OR.
 */
namespace IxbeRex.IPC
{
    public enum MenuOption
    {
        NONE = 0,
        COPY_LINK = 1,
        /// <summary>
        /// Every member after NONE is a distinct power of two, e.g. COPY_LINK | LOCK is 1 + 128 =
        /// 129.
        /// </summary>
        OPEN_IN_BROWSER = 1 << 1,
        SHARE_IN_BROWSER = 1 << 2,
        REPORT_ISSUE = 1 << 3,
        DEREGISTER_DRIVE = 1 << 4,
        UNMOUNT_DRIVE = 1 << 5,
        OPEN_RECOVERED_FILES = 1 << 6,
        LOCK = 1 << 7,
        OPEN_DRIVE_IN_BROWSER = 1 << 8,
        FAVORITE = 1 << 9,
        SYNC_FAVORITES = 1 << 10,
        OFFLINE_MODE = 1 << 11,
        USER_GUIDE = 1 << 12,
        SHOW_ABOUT = 1 << 13,
        SEARCH = 1 << 14,
        ENABLE_PREVIEW = 1 << 15, // To invert the flag
        PREFERENCES = 1 << 16,
        LOGOUT = 1 << 17,
        /// <summary>
        /// This is the highest bit used, 1 &lt;&lt; 18 = 262144, well within int range.
        /// </summary>
        PROVIDER_LOGOUT = 1 << 18,
    }
}
