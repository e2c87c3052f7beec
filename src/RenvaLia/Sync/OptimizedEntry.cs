using System.Collections.Generic;
using IxbeRex.Util;

namespace RenvaLia.Sync
{
    public class OptimizedEntry
    {
        public readonly bool IsSynthetic;
        public readonly int GroupNumber;
        public readonly JournalEntry Entry;
        /// <summary>
        /// After Elide, entries in this list hold no elided entries of their own.
        /// </summary>
        public readonly List<OptimizedEntry> ElidedEntries = new List<OptimizedEntry>();
        public Optional<Actions> ElidedInto;

        /// <summary>
        /// GroupNumber -1 is the default when no group is given.
        /// </summary>
        public OptimizedEntry(JournalEntry entry, bool isSynthetic = false, int groupNumber = -1)
        {
            Entry = entry;
            IsSynthetic = isSynthetic;
            GroupNumber = groupNumber;
            ElidedInto = Optional.empty<Actions>();
        }

        /// Adds the given entry and all its elided entries into this entry
        /// removing all elided entries from the entry
        public void Elide(OptimizedEntry entry)
        {
            ElidedEntries.Add(entry);
            foreach (var e in entry.ElidedEntries)
            {
                ElidedEntries.Add(e);
            }

            // Clearing the child's list keeps the tree one level deep. Complete then reaches each
            // elided entry exactly once, not again through its former parent.
            entry.ElidedEntries.Clear();
        }

        /// Completes this and any elided entries
        public void Complete()
        {
            Entry.Complete();
            ElidedEntries.ForEach(e => { e.Complete(); });
        }
    }
}
