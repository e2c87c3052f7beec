/*
 * Maps a journal failure category to the message and help-page address shown to the customer.
 * Every branch, the default included, uses the same troubleshooting address; only the message text
 * differs. Categories with nothing to tell the customer get an empty message.
 */
using IxbeRex.Assets;
using IxbeRex.Exceptions;

namespace RenvaLia.StatusMonitor
{
    public static class JournalFailureCategoryToErrorMessageInfoMatcher
    {
        /// <summary>
        /// An empty message marks a category that has nothing to tell the customer.
        /// </summary>
        internal static string EMPTY_FAILURE_MESSAGE = "";

        /**
         * Fetches the message that should be displayed to the customer given the failure type.
         */
        public static JournalFailureMessageInfo GetFailureMessageInfo(JournalFailureReasonCategory category)
        {
            // This address is shared by every branch below; the category only chooses the message.
            const string troubleshootDocsUrlAddress = "https://docs.bellatia.amazon.com/workdocs/latest/userguide/drive_troubleshoot.html";

            // Each named category maps to its own resource string, except RetryableFailure and
            // JournalFailuresCleared, which share the empty message with the default case.
            switch (category)
            {
                case JournalFailureReasonCategory.LocalDiskSpaceLow:
                    return new JournalFailureMessageInfo(
                        message: StringResources.LocalDiskSpaceLow,
                        productDocsUrlAddress: troubleshootDocsUrlAddress);
                case JournalFailureReasonCategory.MaxRecoveredCopiesExceeded:
                    return new JournalFailureMessageInfo(
                        message: StringResources.MaxRecoveredCopiesExceeded,
                        productDocsUrlAddress: troubleshootDocsUrlAddress);
                case JournalFailureReasonCategory.MSMQServiceDown:
                    return new JournalFailureMessageInfo(
                        message: StringResources.MSMQServiceDown,
                        productDocsUrlAddress: troubleshootDocsUrlAddress);
                case JournalFailureReasonCategory.RetryableFailure:
                    // Retryable failures are errors that automatically gets resolved.
                    return new JournalFailureMessageInfo(
                        message: EMPTY_FAILURE_MESSAGE,
                        productDocsUrlAddress: troubleshootDocsUrlAddress);
                case JournalFailureReasonCategory.WorkDocsStorageFull:
                    return new JournalFailureMessageInfo(
                        message: StringResources.WorkDocsStorageFull,
                        productDocsUrlAddress: troubleshootDocsUrlAddress);
                case JournalFailureReasonCategory.UnrecoverableError:
                    return new JournalFailureMessageInfo(
                        message: StringResources.UnrecoverableErrorDriveRepairRequired,
                        productDocsUrlAddress: troubleshootDocsUrlAddress);
                // DriveStatusMonitor treats JournalFailuresCleared with a success event as a
                // resolve event, so there is nothing to warn about and the message is empty.
                case JournalFailureReasonCategory.JournalFailuresCleared:
                    return new JournalFailureMessageInfo(
                        message: EMPTY_FAILURE_MESSAGE,
                        productDocsUrlAddress: troubleshootDocsUrlAddress);
                // Any other category value yields an empty message rather than throwing.
                default:
                    return new JournalFailureMessageInfo(message: EMPTY_FAILURE_MESSAGE, productDocsUrlAddress: troubleshootDocsUrlAddress);
            }
        }
    }
}
