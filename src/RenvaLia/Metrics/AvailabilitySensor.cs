using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RenvaLia.Util;
using System.Diagnostics;
using IxbeRex.Metrics;
using IxbeRex.Util;
using System.Collections.Immutable;

namespace RenvaLia.Metrics
{
    /// <summary>
    /// Times how long the tracker reports unavailable, overall and per reason. The keys of
    /// reasonMap always mirror the last reason set seen.
    /// </summary>
    internal class AvailabilitySensor
    {
        internal const string METRIC_PREFIX = "Unavailable";

        internal static readonly IEnumerable<UnavailableReason> POSSIBLE_REASONS = Helpers.EnumValues<UnavailableReason>();

        private readonly IDictionary<UnavailableReason, Stopwatch> reasonMap = new Dictionary<UnavailableReason, Stopwatch>();

        private readonly Stopwatch overall = new Stopwatch();

        private readonly MetricsReport report;

        public static TimerCallback Create(MetricsReport report, IAvailabilityTracker tracker)
        {
            AvailabilitySensor sensor = new AvailabilitySensor(report);

            // Priming after subscribing means a tracker that is already unavailable starts its
            // stopwatches now, not at its next change.
            tracker.StatusChanged += sensor.StatusChangeHandler;

            // Prime it.
            sensor.StatusChangeHandler(tracker, tracker.GetUnavailableReasons());

            // Each tick reports 1 or 0 for every possible reason, so reasons never seen still emit
            // a 0 count.
            return state => {
                IImmutableSet<UnavailableReason> unavailableReasons = tracker.GetUnavailableReasons();
                report.AddCount(METRIC_PREFIX, unavailableReasons.Count > 0 ? 1 : 0);
                foreach (UnavailableReason r in POSSIBLE_REASONS)
                {
                    report.AddCount(METRIC_PREFIX + "." + r, unavailableReasons.Contains(r) ? 1 : 0);
                }
            };
        }

        internal AvailabilitySensor(MetricsReport report)
        {
            this.report = report;
        }

        public void StatusChangeHandler(IAvailabilityTracker sender, IImmutableSet<UnavailableReason> reasons)
        {
            // Serializes concurrent StatusChanged notifications. The timer callback never touches
            // reasonMap.
            lock (this.reasonMap)
            {
                // First check to see if this is even a legitimate status change.
                // We could be getting a false notify.
                if (reasons.SetEquals(this.reasonMap.Keys))
                {
                    return;
                }

                // So, we only care about two transitions.  The overall up/down.  
                // The other states are being tracked.
                if (this.reasonMap.Keys.Count <= 0 && reasons.Count > 0)
                {
                    this.overall.Start();
                }
                else if (this.reasonMap.Keys.Count > 0 && reasons.Count <= 0)
                {
                    this.report.AddDuration(METRIC_PREFIX, this.overall.Elapsed);
                    this.overall.Reset();
                }

                // So, check to see which reasons have been added and add
                // them to the start times
                foreach (UnavailableReason e in reasons.Where(e => !this.reasonMap.Keys.Contains(e)).ToList())
                {
                    this.reasonMap[e] = Stopwatch.StartNew();
                }

                // And check to see which have been removed and remove them
                // from the hash
                foreach (UnavailableReason e in this.reasonMap.Keys.Where(e => !reasons.Contains(e)).ToList())
                {
                    this.report.AddDuration(METRIC_PREFIX + "." + e, this.reasonMap[e].Elapsed);
                    this.reasonMap.Remove(e);
                }
            }
        }
    }
}
