/*
 * Builds TimerCallbacks that, on each tick, add a priority count to a MetricsReport. The value
 * comes from a process performance counter, or is a constant 1 recorded under an organization name
 * or a given metric name. Every callback ignores the timer's state argument.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using log4net;
using IxbeRex.Util;

namespace IxbeRex.Metrics
{
    public class Sensors
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(Sensors));

        /// <summary>
        /// Organization names in this set are reported as they are; every other name, or no name,
        /// becomes "Other".
        /// </summary>
        private static readonly ISet<string> INTERNAL_SITES = new HashSet<string>
        {
            "amazon", "gref", "a2wre"
        };

        public static TimerCallback CreateProcessPerformanceCounter(MetricsReport report, string processName,
            string metricsName, string counterName)
        {
            // Created once and sampled on each tick, reading the "Process" category for the
            // instance named processName.
            var counter = new PerformanceCounter("Process", counterName, processName);
            return Create(report, metricsName, counter);
        }

        public static TimerCallback CreateUserCount(MetricsReport report, Optional<string> organizationName)
        {
            // For example "gref" gives "Organization-gref", while "acme" or no name gives
            // "Organization-Other"; the set lookup is case-sensitive.
            string metricsName = string.Format("Organization-{0}",
                organizationName.HasValue && INTERNAL_SITES.Contains(organizationName.Value)
                    ? organizationName.Value
                    : "Other");
            return Create(report, metricsName, () => { return 1; });
        }

        public static TimerCallback RecordMetric(MetricsReport report, string metricName)
        {
            return Create(report, metricName, () => { return 1; });
        }

        private static TimerCallback Create(MetricsReport report, string metricsName, PerformanceCounter counter)
        {
            return Create(report, metricsName, () =>
            {
                float current = 0;
                try
                {
                    LOG.Info("PerfCounter MN: " + metricsName + ", CN: " + counter.CounterName + ".");
                    // When NextValue throws, 0 is still recorded, and the failure is added to the
                    // report so that the callback itself never throws.
                    current = counter.NextValue();
                }
                catch (Exception ex)
                {
                    LOG.Error("Suppressing error from catch - PerfCounter metricsName: " + metricsName + ", counterName: " + counter.CounterName + ".", ex);
                    report.AddFailure("PerfCounterNextValueFailure", ex);
                }

                return current;
            });
        }

        private static TimerCallback Create(MetricsReport report, string metricsName, Func<double> current)
        {
            return state => { report.AddPriorityCount(metricsName, current()); };
        }
    }
}
