using RenvaLia.Sync;

namespace RenvaLia.Reference
{
    /// <summary>
    /// Holds a reference on an entry's path from the moment the entry is added to the journal
    /// until it is completed, so that a path with pending changes is known as referenced.
    /// </summary>
    public class JournalChangeReferenceManager : ReferenceCountSynchronizationManager<string>, IJournalChangeReferenceManager
    {
        public readonly JournalEntryAddedEventHandler EntryAddedEventHandler;

        public readonly JournalEntryCompletedEventHandler EntryCompletedEventHandler;

        public JournalChangeReferenceManager()
        {
            EntryAddedEventHandler = entry => TakeReference(entry.CurrentPath, ReferenceIdOf(entry), () => 0);
            EntryCompletedEventHandler = entry => ReleaseReference(entry.CurrentPath, ReferenceIdOf(entry));
        }

        private static string ReferenceIdOf(JournalEntry entry)
        {
            return entry.MessageId.ToString();
        }
    }
}
