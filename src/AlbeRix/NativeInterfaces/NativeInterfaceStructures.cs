/*
 * Constants for ProcessUrlAction: flags for dwFlags, action codes for dwAction, and policy values
 * returned in the policy buffer. Each enum is uint-backed, so values cast straight to the uint
 * parameters. ProcessUrlActionFlags holds single-bit values meant to be ORed, for example NOUI and
 * ISFILE give 0x3. Without a Flags attribute, such a combination formats as a number rather than
 * as names.
 */
namespace AlbeRix.NativeInterfaces
{
    /// <summary>
    /// flags for IInternetSecurityManager.ProcessUrlAction.
    /// </summary>
    public enum ProcessUrlActionFlags : uint
    {
        /// <summary>Default.</summary>
        PUAF_DEFAULT = 0x00000000,
        /// <summary>No UI.</summary>
        PUAF_NOUI = 0x00000001,
        /// <summary>Url is a file.</summary>
        PUAF_ISFILE = 0x00000002,
        /// <summary>Warn if denied.</summary>
        PUAF_WARN_IF_DENIED = 0x00000004,
        /// <summary>Force UI foreground.</summary>
        PUAF_FORCEUI_FOREGROUND = 0x00000008,
        /// <summary>Check TIFS.</summary>
        PUAF_CHECK_TIFS = 0x00000010,
        /// <summary>Don't check checkboxes in the dialog.</summary>
        PUAF_DONTCHECKBOXINDIALOG = 0x00000020,
        /// <summary>Trust the urlaction.</summary>
        PUAF_TRUSTED = 0x00000040,
        /// <summary>Accept wildcard scheme.</summary>
        PUAF_ACCEPT_WILDCARD_SCHEME = 0x00000080,
        /// <summary>Must be restricted as encoding unknown.</summary>
        PUAF_ENFORCERESTRICTED = 0x00000100
    }

    /// <summary>
    /// http://msdn.microsoft.com/workshop/security/szone/reference/constants/urlpolicyactions.asp.
    /// </summary>
    public enum URLACTION : uint
    {
        /// <summary>
        /// Action codes fall into ranges bounded by MIN and MAX names; HTML_SUBMIT_FORMS 0x1601,
        /// for example, lies in 0x1600 to 0x17FF. MIN and DOWNLOAD_MIN share 0x1000, so formatting
        /// that value may give either name.
        /// </summary>
        MIN = 0x00001000,
        DOWNLOAD_MIN = 0x00001000,
        DOWNLOAD_SIGNED_ACTIVEX = 0x00001001,
        DOWNLOAD_UNSIGNED_ACTIVEX = 0x00001004,
        /// <summary>
        /// CURR_MAX repeats the highest code listed in a group, here the same 0x1004 as
        /// DOWNLOAD_UNSIGNED_ACTIVEX. MAX is the ceiling of the range, so a range test against MAX
        /// also covers codes not listed here.
        /// </summary>
        DOWNLOAD_CURR_MAX = 0x00001004,
        DOWNLOAD_MAX = 0x000011FF,
        ACTIVEX_MIN = 0x00001200,
        ACTIVEX_RUN = 0x00001200,
        ACTIVEX_OVERRIDE_OBJECT_SAFETY = 0x00001201,
        ACTIVEX_OVERRIDE_DATA_SAFETY = 0x00001202,
        ACTIVEX_OVERRIDE_SCRIPT_SAFETY = 0x00001203,
        /// <summary>
        /// Its value 0x1401 lies in the script range, between SCRIPT_RUN 0x1400 and SCRIPT_JAVA_USE
        /// 0x1402, although it is declared among the ActiveX entries.
        /// </summary>
        SCRIPT_OVERRIDE_SAFETY = 0x00001401,
        ACTIVEX_CONFIRM_NOOBJECTSAFETY = 0x00001204,
        ACTIVEX_TREATASUNTRUSTED = 0x00001205,
        ACTIVEX_NO_WEBOC_SCRIPT = 0x00001206,
        ACTIVEX_CURR_MAX = 0x00001206,
        ACTIVEX_MAX = 0x000013FF,
        SCRIPT_MIN = 0x00001400,
        SCRIPT_RUN = 0x00001400,
        SCRIPT_JAVA_USE = 0x00001402,
        SCRIPT_SAFE_ACTIVEX = 0x00001405,
        CROSS_DOMAIN_DATA = 0x00001406,
        SCRIPT_PASTE = 0x00001407,
        SCRIPT_CURR_MAX = 0x00001407,
        SCRIPT_MAX = 0x000015FF,
        HTML_MIN = 0x00001600,
        HTML_SUBMIT_FORMS = 0x00001601,
        HTML_SUBMIT_FORMS_FROM = 0x00001602,
        HTML_SUBMIT_FORMS_TO = 0x00001603,
        HTML_FONT_DOWNLOAD = 0x00001604,
        HTML_JAVA_RUN = 0x00001605,
        HTML_USERDATA_SAVE = 0x00001606,
        HTML_SUBFRAME_NAVIGATE = 0x00001607,
        HTML_META_REFRESH = 0x00001608,
        HTML_MIXED_CONTENT = 0x00001609,
        HTML_MAX = 0x000017FF,
        SHELL_MIN = 0x00001800,
        SHELL_INSTALL_DTITEMS = 0x00001800,
        SHELL_MOVE_OR_COPY = 0x00001802,
        SHELL_FILE_DOWNLOAD = 0x00001803,
        SHELL_VERB = 0x00001804,
        SHELL_WEBVIEW_VERB = 0x00001805,
        SHELL_SHELLEXECUTE = 0x00001806,
        SHELL_CURR_MAX = 0x00001806,
        SHELL_MAX = 0x000019FF,
        NETWORK_MIN = 0x00001A00,
        CREDENTIALS_USE = 0x00001A00,
        AUTHENTICATE_CLIENT = 0x00001A01,
        COOKIES = 0x00001A02,
        COOKIES_SESSION = 0x00001A03,
        CLIENT_CERT_PROMPT = 0x000001A0,
        COOKIES_THIRD_PARTY = 0x00001A05,
        COOKIES_SESSION_THIRD_PARTY = 0x00001A06,
        COOKIES_ENABLED = 0x00001A10,
        NETWORK_CURR_MAX = 0x00001A10,
        NETWORK_MAX = 0x00001BFF,
        /// <summary>
        /// From the Java group onward, each range spans 0x100 codes, where the earlier groups span
        /// 0x200.
        /// </summary>
        JAVA_MIN = 0x00001C00,
        JAVA_PERMISSIONS = 0x00001C00,
        JAVA_CURR_MAX = 0x00001C00,
        JAVA_MAX = 0x00001CFF,
        INFODELIVERY_MIN = 0x00001D00,
        INFODELIVERY_NO_ADDING_CHANNELS = 0x00001D00,
        INFODELIVERY_NO_EDITING_CHANNELS = 0x00001D01,
        INFODELIVERY_NO_REMOVING_CHANNELS = 0x00001D02,
        INFODELIVERY_NO_ADDING_SUBSCRIPTIONS = 0x00001D03,
        INFODELIVERY_NO_EDITING_SUBSCRIPTIONS = 0x00001D04,
        INFODELIVERY_NO_REMOVING_SUBSCRIPTIONS = 0x00001D05,
        INFODELIVERY_NO_CHANNEL_LOGGING = 0x00001D06,
        INFODELIVERY_CURR_MAX = 0x00001D06,
        INFODELIVERY_MAX = 0x00001DFF,
        CHANNEL_SOFTDIST_MIN = 0x00001E00,
        CHANNEL_SOFTDIST_PERMISSIONS = 0x00001E05,
        CHANNEL_SOFTDIST_MAX = 0x00001EFF,
        // ***** IE8 Values *****
        URLACTION_BEHAVIOR_RUN = 0x00002000,
        /// <summary>
        /// This setting determines whether content that is not on the InPrivate Filtering list will be rendered.
        /// </summary>
        INPRIVATE_BLOCKING = 0x00002700,
        // Allow binding by name space
        FEATURE_DATA_BINDING = 0x00002106,
    }

    /// <summary>
    /// http://msdn.microsoft.com/workshop/security/szone/reference/constants/urlpolicies.asp.
    /// </summary>
    public enum URLPOLICY : uint
    {
        /// <summary>
        /// The lowest bits hold the decision: ALLOW 0, QUERY 1, DISALLOW 3. The NOTIFY and LOG
        /// values are separate bits that can be ORed with it, for example DISALLOW with
        /// LOG_ON_DISALLOW gives 0x83.
        /// </summary>
        ALLOW = 0x00,
        QUERY = 0x01,
        DISALLOW = 0x03,
        NOTIFY_ON_ALLOW = 0x10,
        NOTIFY_ON_DISALLOW = 0x20,
        LOG_ON_ALLOW = 0x40,
        LOG_ON_DISALLOW = 0x80,
        DONTCHECKDLGBOX = 0x100,
        /// <summary>
        /// ACTIVEX_CHECK_LIST, CREDENTIALS_MUST_PROMPT_USER, AUTHENTICATE_CHALLENGE_RESPONSE,
        /// JAVA_HIGH and CHANNEL_SOFTDIST_PROHIBIT all equal 0x10000. Which meaning applies depends
        /// on the action that produced the policy, and ToString may print any of these names for
        /// that value.
        /// </summary>
        ACTIVEX_CHECK_LIST = 0x010000,
        /// <summary>
        /// CREDENTIALS_SILENT_LOGON_OK, AUTHENTICATE_CLEARTEXT_OK and JAVA_PROHIBIT all share 0
        /// with ALLOW, so a zero policy cannot be told apart by value alone.
        /// </summary>
        CREDENTIALS_SILENT_LOGON_OK = 0x000000,
        CREDENTIALS_MUST_PROMPT_USER = 0x010000,
        CREDENTIALS_CONDITIONAL_PROMPT = 0x020000,
        CREDENTIALS_ANONYMOUS_ONLY = 0x030000,
        AUTHENTICATE_CLEARTEXT_OK = 0x000000,
        AUTHENTICATE_CHALLENGE_RESPONSE = 0x010000,
        AUTHENTICATE_MUTUAL_ONLY = 0x030000,
        JAVA_PROHIBIT = 0x000000,
        JAVA_HIGH = 0x010000,
        JAVA_MEDIUM = 0x020000,
        JAVA_LOW = 0x030000,
        /// <summary>
        /// A single bit, 0x800000, above the 0x30000 field that the other Java levels use.
        /// </summary>
        JAVA_CUSTOM = 0x800000,
        CHANNEL_SOFTDIST_PROHIBIT = 0x010000,
        CHANNEL_SOFTDIST_PRECACHE = 0x020000,
        CHANNEL_SOFTDIST_AUTOINSTALL = 0x030000,
    }
}
