/*
 * Event that carries a drive state and, optionally, the journal handler data that goes with it.
 * Every constructor sets both fields. The handler is present when the event is built from handler
 * data or from a JournalHandlerStatus. It is empty when built from a JournalQueueStatus or from a
 * bare state.
 */
using IxbeRex.Util;

namespace RenvaLia.StatusMonitor
{
    public class DriveStatus : EventBase
    {
        public DriveState DriveState;
        public Optional<JournalHandlerData> JournalHandler;

        public DriveStatus(DriveState driveState, JournalHandlerData journalHandlerData)
        {
            this.DriveState = driveState;
            this.JournalHandler = Optional.Of(journalHandlerData);
        }

        /// <summary>
        /// Stores the Optional exactly as passed, so the caller decides whether handler data is
        /// present.
        /// </summary>
        public DriveStatus(DriveState driveState, Optional<JournalHandlerData> journalHandlerData)
        {
            this.DriveState = driveState;
            this.JournalHandler = journalHandlerData;
        }

        public DriveStatus(JournalHandlerStatus journalHandlerStatus)
        {
            this.DriveState = journalHandlerStatus.DriveState;
            this.JournalHandler = Optional.Of(journalHandlerStatus.JournalHandler);
        }

        /// <summary>
        /// A queue status carries no handler data, so only its State is kept.
        /// </summary>
        public DriveStatus(JournalQueueStatus journalQueueStatus)
        {
            this.DriveState = journalQueueStatus.State;
            this.JournalHandler = Optional.Empty<JournalHandlerData>();
        }

        internal DriveStatus(DriveState driveState)
        {
            this.DriveState = driveState;
            this.JournalHandler = Optional.Empty<JournalHandlerData>();
        }
    }
}
