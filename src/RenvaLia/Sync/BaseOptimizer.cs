using System;
using System.Collections.Generic;
using IxbeRex.Metrics;
using RenvaLia.FeatureManager;
using FeatureFetcher = RenvaLia.FeatureManager.FeatureFetcher;

namespace RenvaLia.Sync
{
    public abstract class BaseOptimizer : Optimizer
    {
        public abstract void Optimize(IList<OptimizedEntry> entries, TimeSpan durationSinceLastMessage, MetricsReport report, bool canDeferMessages);

        /// <summary>
        /// Whether an entry is younger than the timeout, its age counted up to now: from its creation to the last
        /// entry of the batch, plus the time since that last entry. An entry from the future (a negative time
        /// since the last entry) is not held back when the feature says so.
        /// </summary>
        /// <param name="maxTicks">creation ticks of the batch's last entry</param>
        /// <param name="durationSinceLastMessage">time since the batch's last entry</param>
        /// <param name="ticks">creation ticks of the entry</param>
        /// <param name="timeout">how long an entry may be held back</param>
        protected static bool NotExpired(long maxTicks, TimeSpan durationSinceLastMessage, long ticks, TimeSpan timeout,
            IFeatureManager featureManager)
        {
            if (durationSinceLastMessage < TimeSpan.Zero
                && featureManager.IsFeatureEnabled(FeatureFetcher.FeatureName.DisallowDelayOnFutureJounralEntries))
            {
                return false;
            }
            return maxTicks - ticks + durationSinceLastMessage.Ticks < timeout.Ticks;
        }

        /// <summary>
        /// Elides each update of a file into the earlier entry of the given action on the same path and file:
        /// into the entry just before it or, when non-consecutive eliding is enabled, into an earlier one that
        /// no entry in between touches the path of.
        /// </summary>
        protected static void CompactUpdatesInto(IList<OptimizedEntry> entries, Actions intoAction, IFeatureManager featureManager)
        {
            if (!featureManager.IsFeatureEnabled(FeatureFetcher.FeatureName.PerformNonConsecutiveUpdatesEliding))
            {
                Optimizers.CompactConsecutive(entries, (curr, next) => curr.Action == intoAction && IsUpdateOf(next, curr));
                return;
            }

            var openEntries = new Dictionary<string, OptimizedEntry>();
            var index = 0;
            while (index < entries.Count)
            {
                JournalEntry entry = entries[index].Entry;
                OptimizedEntry into;
                if (openEntries.TryGetValue(entry.CurrentPath, out into) && IsUpdateOf(entry, into.Entry))
                {
                    into.Elide(entries[index]);
                    entries.RemoveAt(index);
                    continue;
                }

                openEntries.Remove(entry.CurrentPath);
                if (entry.PreviousPath != null)
                {
                    openEntries.Remove(entry.PreviousPath);
                }
                if (entry.Action == intoAction)
                {
                    openEntries[entry.CurrentPath] = entries[index];
                }
                ++index;
            }
        }

        private static bool IsUpdateOf(JournalEntry update, JournalEntry earlier)
        {
            return update.Action == Actions.Update && update.CurrentPath == earlier.CurrentPath && update.FileId == earlier.FileId;
        }
    }
}
