/*
 * Turns IAvailabilityTracker status changes into unavailability metrics. Create subscribes a new
 * sensor to StatusChanged and seeds it with the current reasons, so an outage already under way is
 * timed. It then returns a TimerCallback that on each tick samples the tracker, giving a 0/1 count
 * for overall unavailability and for every UnavailableReason. StatusChangeHandler times outages
 * with one overall stopwatch and one stopwatch per reason, and reports each duration when that
 * outage ends.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using RenvaLia.Util;
using IxbeRex.Metrics;

namespace AlbeRix.Metrics {
    class AvailabilitySensor {
        internal const string METRIC_PREFIX = "Unavailable";
        internal static readonly UnavailableReason[] POSSIBLE_REASONS = (UnavailableReason[])Enum.GetValues(typeof(UnavailableReason));
        private readonly MetricsReport report;

        public static TimerCallback
            Create(MetricsReport report, IAvailabilityTracker tracker) {
            var sensor = new AvailabilitySensor(report);
            tracker.StatusChanged += sensor.StatusChangeHandler;
            sensor.StatusChangeHandler(tracker, tracker.GetUnavailableReasons());
            return (object state) => {
                var unavailableReasons = tracker.GetUnavailableReasons();
                report.AddCount(METRIC_PREFIX, unavailableReasons.Count > 0 ? 1 : 0);
                foreach (var reason in POSSIBLE_REASONS) {
                    // Every reason is reported on every tick, with 0 when absent, so each metric
                    // series gets a value each time.
                    report.AddCount($"Unavailable.{reason}", unavailableReasons.Contains(reason) ? 1 : 0);
                }
            };
        }

        private readonly IDictionary<UnavailableReason, Stopwatch> reasonMap
            = new Dictionary<UnavailableReason, Stopwatch>();

        private readonly Stopwatch overall = new Stopwatch();

        internal AvailabilitySensor(MetricsReport report) {
            this.report = report;
        }

        public void StatusChangeHandler(IAvailabilityTracker sender, IImmutableSet<UnavailableReason> reasons) {
            lock (reasonMap) {
                // reasonMap's keys mirror the last reason set seen, so an identical set is not a
                // transition and changes nothing.
                if (reasons.SetEquals(reasonMap.Keys)) {
                    return;
                }

                // About to be unavailable
                if (reasonMap.Keys.Count <= 0 && reasons.Count > 0) {
                    overall.Start();
                } else if (reasonMap.Keys.Count > 0 && reasons.Count <= 0) { // Just became available
                    report.AddDuration(METRIC_PREFIX, overall.Elapsed);
                    overall.Reset();
                }

                // Example: keys {A} and reasons {A,B} start a stopwatch for B. A later {B} reports
                // A's duration and removes A. ToList materializes each list before reasonMap is
                // modified in the loops.
                var newReasons = reasons.Where(e => !reasonMap.Keys.Contains(e)).ToList();
                foreach (var reason in newReasons) {
                    reasonMap[reason] = Stopwatch.StartNew();
                }

                var removedReasons = reasonMap.Keys.Where(e => !reasons.Contains(e)).ToList();
                foreach (var reason in removedReasons) {
                    report.AddDuration($"Unavailable.{reason}", reasonMap[reason].Elapsed);
                    reasonMap.Remove(reason);
                }
            }
        }
    }
}
