/*
 * Groups journal-entry optimizers as nested classes, together with a helper that merges adjacent
 * entries in place. CompactUpdatesIntoCreate hands its Compactable rule to CompactConsecutive and
 * uses only the entry list from its arguments.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace RenvaLia.Sync
{
    public class Optimizers
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(Optimizers));

        private Optimizers()
        {
        }

        public class CompactUpdatesIntoCreate : Optimizer
        {
            public void Optimize(IList<OptimizedEntry> entries, TimeSpan durationSinceLastMessage, IxbeRex.Metrics.MetricsReport report, bool canDeferMessages)
            {
                CompactConsecutive(entries, Compactable);
            }

            /// <summary>
            /// Only a Create followed by an Update with the same path and FileId qualifies, so two
            /// Updates in a row are left alone.
            /// </summary>
            public static bool Compactable(JournalEntry curr, JournalEntry next)
            {
                return curr.CurrentPath == next.CurrentPath && curr.Action == Actions.Create &&
                       next.Action == Actions.Update && curr.FileId == next.FileId;
            }
        }

        /// <summary>
        /// The loop removes the merged neighbour without advancing, so one entry absorbs a whole
        /// run. For example, [Create a#1, Update a#1, Update a#1, Delete b] becomes [Create a#1
        /// eliding both Updates, Delete b]. The list is changed in place, and lists of zero or one
        /// entry are untouched.
        /// </summary>
        public static void CompactConsecutive(IList<OptimizedEntry> entries, Func<JournalEntry, JournalEntry, bool> compactable)
        {
            var index = 0;
            while (index < entries.Count - 1)
            {
                var next = index + 1;
                if (compactable(entries[index].Entry, entries[next].Entry))
                {
                    var elided = entries[next];
                    entries[index].Elide(elided);
                    entries.RemoveAt(next);
                    LOG.InfoFormat("CompactConsecutiveUpdates - Elided [{0}] into [{1}]", elided.Entry,
                        entries[index].Entry);
                }
                else
                {
                    ++index;
                }
            }
        }
    }
}
