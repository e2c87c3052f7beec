namespace RenvaLia.Sync
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using log4net;

    /// <summary>
    /// InMemoryJournal.
    /// </summary>
    public class InMemoryJournal : IJournal
    {
        private readonly List<JournalEntry> journal = new List<JournalEntry>();

        public event JournalEntryAddedEventHandler EntryAddedEvent;

        public event JournalEntryCompletedEventHandler EntryCompletedEvent;

        private static readonly ILog LOG = LogManager.GetLogger(typeof(InMemoryJournal));

        /// <summary>
        /// Release any resource held.
        /// </summary>
        public void Dispose()
        {
            // No resources held to release except for memory.
        }

        /// <summary>
        /// Gets or sets in-memory entry count.
        /// </summary>
        public int EntriesCount
        {
            // Always the live list count; the setter discards its value.
            get { return journal.Count; }
            private set { }
        }

        /// <summary>
        /// AddEntry to journal.
        /// </summary>
        /// <param name="entry">entry.</param>
        /// <returns>If this journal was empty before this entry was added.</returns>
        public bool AddEntry(JournalEntry entry)
        {
            journal.Add(entry);
            LOG.Info("Enqueued " + entry);

            EntryAddedEvent?.Invoke(entry);

            // Returns true on every call, whether or not the journal was empty.
            return true;
        }

        /// <summary>
        /// Get all entries. Caution: please consume returned enumerable
        /// within a reasonable time window, otherwise if not consumed
        /// in time, entries may not be recoverable at a later time.
        /// </summary>
        /// <returns>All unprocessed journal entries.</returns>
        public virtual IList<JournalEntry> GetAllEntries()
        {
            // Entries stay in the list until their wrapper is completed. Each call builds new
            // wrappers, so a second call before completion returns the same pending entries again.
            return journal.ConvertAll(journalEntry => new JournalEntry(journalEntry, e =>
            {
                // Removes the original entry that this wrapper was built from.
                this.journal.Remove(journalEntry);

                LOG.Info("Completed " + e);

                this.EntryCompletedEvent?.Invoke(e);
            })).ToList();
        }

        /// <summary>
        /// Try to get the next entry for processing.
        /// </summary>
        /// <param name="entry">entry.</param>
        /// <returns>Boolean result indicating if there was an entry to return.</returns>
        public bool TryGetEntry(out JournalEntry entry)
        {
            // On an empty journal, entry is null and the result is false.
            if (journal.Count <= 0)
            {
                entry = null;

                LOG.Info("Unable to dequeue, journal is empty");

                return false;
            }

            // The completion callback here only raises the event, because the entry is removed
            // from the list at once below.
            entry = new JournalEntry(journal[0], e =>
            {
                // Note that this entry is `completed`.

                LOG.Info("Completed " + e);

                this.EntryCompletedEvent?.Invoke(e);
            });

            // Removed before completion, so a dequeued entry that is never completed cannot be
            // read again.
            journal.RemoveAt(0);

            return true;
        }

        /// <summary>
        /// IsEmpty.
        /// </summary>
        /// <returns>Boolean indicating if the journal is empty.</returns>
        public bool IsEmpty()
        {
            return journal.Count <= 0;
        }

        /// <summary>
        /// DiscardAllEntries. Delete all entries from the feed. For testing only &
        /// operations in which we know we can just throw away all entries.
        /// </summary>
        internal void DiscardAllEntries()
        {
            // Clears the list without raising EntryCompletedEvent for the dropped entries.
            journal.Clear();
        }
    }
}
