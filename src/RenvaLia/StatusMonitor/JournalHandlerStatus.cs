/*
 * Wraps journal handler data as an event from the JournalHandler component.
 */
namespace RenvaLia.StatusMonitor
{
    /**
     * Object that holds the event type of JournalHandler and its corresponding data.
     */
    public class JournalHandlerStatus : EventComponent
    {
        public readonly DriveState DriveState;
        public readonly JournalHandlerData JournalHandler;

        public JournalHandlerStatus(JournalHandlerData journalHandlerData) : base(DriveComponent.JournalHandler)
        {
            // Builds a new JournalHandlerData from the argument's fields. The message info
            // reference itself is shared with the argument.
            this.JournalHandler = new JournalHandlerData(
                            journalHandlerData.EventType,
                            journalHandlerData.FailureReasonCategory,
                            journalHandlerData.FailureMessageInfo);
            // The state is always UpToDate, whatever the event type; errors travel in the data
            // instead.
            this.DriveState = DriveState.UpToDate;
        }
    }
}
