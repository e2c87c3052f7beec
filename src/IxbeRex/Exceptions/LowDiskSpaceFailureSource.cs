using System.ComponentModel;

namespace IxbeRex.Exceptions
{
    /// <summary>
    /// Actions (or contexts) for what suggests low disk space
    /// </summary>
    public enum LowDiskSpaceFailureSource
    {
        /// <summary>
        /// Description text is separate from the member names, so renaming a member leaves this
        /// text unchanged.
        /// </summary>
        [Description("DownloadingFile")]
        DOWNLOADING_FILE,
        [Description("UploadingFile")]
        UPLOADING_FILE,
        [Description("RecoveringFile")]
        RECOVERING_FILE,
    }
}
