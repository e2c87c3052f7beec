using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace RenvaLia.Util.Net
{
    /// <summary>
    /// Class to trigger aggregations of multiple availability trackers
    /// </summary>
    public class AggregatedAvailabilityTracker : AbstractAvailabilityTracker
    {

        private readonly object aggregatedLockObject = new object();

        /// <summary>
        /// Constructor to aggregate multiple availability trackers
        /// </summary>
        public AggregatedAvailabilityTracker()
        {
            // Holds the last set reported by each child tracker, keyed by the tracker.
            this.trackerMap = new ConcurrentDictionary<IAvailabilityTracker, IImmutableSet<UnavailableReason>>();
        }

        public readonly IDictionary<IAvailabilityTracker, IImmutableSet<UnavailableReason>> trackerMap;

        /// <summary>
        /// Adds an availability tracker whose status is aggregated in this one.
        /// </summary>
        /// <param name="tracker">availability tracker</param>
        /// <returns>self</returns>
        public AggregatedAvailabilityTracker Add(IAvailabilityTracker tracker)
        {
            EnsureNotDisposed();
            // The order is subscribe, record the current state, then start. Changes raised while
            // starting are caught, and the aggregate already includes the child's initial reasons.
            // Adding the same tracker twice attaches the handler twice but keeps one entry.
            tracker.StatusChanged += StatusChangedHandler;
            StatusChangedHandler(tracker, tracker.GetUnavailableReasons());
            tracker.Start();
            return this;
        }

        /// <summary>
        /// Recalculates the union of all <see cref="UnavailableReason"/> whenever a
        /// status change of an aggregated <see cref="IAvailabilityTracker"/>
        /// </summary>
        /// <param name="sender">the availability tracker whose status changed</param>
        /// <param name="reasons">the reasons latest reported by the availability tracker</param>
        private void StatusChangedHandler(IAvailabilityTracker sender, IImmutableSet<UnavailableReason> reasons)
        {
            // This serializes reports from different child threads, so the map write and the union
            // reach Update in the same order.
            lock (aggregatedLockObject)
            {
                // The union is rebuilt from every entry, so clearing a reason in one child keeps
                // it if another child still reports it.
                this.trackerMap[sender] = reasons;
                var unionReasons = UnionAllTrackerReasons();
                Update(unionReasons.ToImmutableHashSet());
            }
        }

        /// <summary>
        /// Calculates the union of all the <see cref="UnavailableReason"/> in every <see cref="IAvailabilityTracker"/>
        /// </summary>
        private HashSet<UnavailableReason> UnionAllTrackerReasons()
        {
            // With no children the union is empty, which means available.
            var reasons = new HashSet<UnavailableReason>();
            foreach (var trackerReasons in this.trackerMap.Values)
            {
                reasons.UnionWith(trackerReasons);
            }
            return reasons;
        }

        /// <summary>
        /// Disposes this tracker and every aggregated tracker
        /// </summary>
        public override void Dispose()
        {
            // Marks this tracker disposed first so later Add calls throw. This tracker owns its
            // children: it unsubscribes each one before disposing it.
            base.Dispose();
            foreach (var tracker in trackerMap.Keys)
            {
                tracker.StatusChanged -= StatusChangedHandler;
                tracker.Dispose();
            }
        }
    }
}
