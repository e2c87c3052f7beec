/*
 * An event carrying a queue's DriveState together with the component that reported it.
 */
namespace RenvaLia.StatusMonitor
{
    public class JournalQueueStatus : EventComponent
    {
        public readonly DriveState State;

        public JournalQueueStatus(DriveState state, DriveComponent source) : base(source)
        {
            this.State = state;
        }
    }
}
