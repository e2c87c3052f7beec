using System.ComponentModel;

namespace IxbeRex.Exceptions
{
    /// <summary>
    /// Error codes to specify the reason why a file will not be uploaded
    /// </summary>
    public enum WillNotBeUploadedErrorCode
    {
        /// <summary>
        /// Description carries the PascalCase code text. Member names and these strings must be
        /// renamed separately.
        /// </summary>
        [Description("DraftUploadOutOfSync")]
        DRAFT_UPLOAD_OUT_OF_SYNC,
        [Description("ResourceAlreadyCheckedOut")]
        RESOURCE_ALREADY_CHECKED_OUT,
        [Description("OwnerMismatch")]
        OWNER_MISMATCH,
        [Description("SignatureMismatch")]
        SIGNATURE_MISMATCH
    }
}
