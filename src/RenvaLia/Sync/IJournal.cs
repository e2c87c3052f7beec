using System;
using System.Collections.Generic;

namespace RenvaLia.Sync
{
    public delegate void JournalEntryAddedEventHandler(JournalEntry entry);

    public delegate void JournalEntryCompletedEventHandler(JournalEntry entry);

    /// <summary>
    /// The queue of local changes that wait to be synchronized. An entry stays in the journal until it is completed.
    /// </summary>
    public interface IJournal : IDisposable
    {
        event JournalEntryAddedEventHandler EntryAddedEvent;

        event JournalEntryCompletedEventHandler EntryCompletedEvent;

        /// <returns>whether the entry was added</returns>
        bool AddEntry(JournalEntry entry);

        /// <returns>the pending entries in the order they were added; completing one removes it from the journal</returns>
        IList<JournalEntry> GetAllEntries();

        bool IsEmpty();
    }
}
