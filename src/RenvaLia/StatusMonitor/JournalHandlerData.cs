/*
 * Immutable record of one journal handler event: its success or error type, the failure category
 * that DriveStatusMonitor dedupes and counts on, and the customer-facing message info.
 */
using IxbeRex.Exceptions;

namespace RenvaLia.StatusMonitor
{
    /**
     * Object that holds the data of the failed JournalHandler event.
     */
    public class JournalHandlerData
    {
        public readonly JournalEventType EventType;
        public readonly JournalFailureReasonCategory FailureReasonCategory;
        public readonly JournalFailureMessageInfo FailureMessageInfo;

        public JournalHandlerData(JournalEventType eventType, JournalFailureReasonCategory failureReasonCategory, JournalFailureMessageInfo failureMessageInfo)
        {
            this.EventType = eventType;
            this.FailureReasonCategory = failureReasonCategory;
            this.FailureMessageInfo = failureMessageInfo;
        }
    }
}
