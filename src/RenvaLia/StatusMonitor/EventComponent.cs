/*
 * Adds to the base event the DriveComponent that raised it, fixed at construction.
 */
namespace RenvaLia.StatusMonitor
{
    public abstract class EventComponent : EventBase
    {
        public readonly DriveComponent Source;

        public EventComponent(DriveComponent source)
        {

            this.Source = source;
        }
    }
}
