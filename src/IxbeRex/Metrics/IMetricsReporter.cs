using System;
using System.Collections.Generic;

using IxbeRex.Util;
using Amazon;

namespace IxbeRex.Metrics
{
    /// <summary>
    /// There are only two kinds, counts and durations, matching the RecordCount and RecordDuration
    /// families.
    /// </summary>
    public enum Unit
    {
        COUNT,
        DURATION
    }

    /// <summary>
    /// Each Record method comes with and without additionalProperties. Unlike the benchmark
    /// interfaces, methodName is passed explicitly here rather than filled from caller info.
    /// </summary>
    public interface IMetricsReporter
    {
        /// <summary>
        /// This is a delegate property, not an event. Assigning replaces any existing handler,
        /// while += combines with it.
        /// </summary>
        Action<Metric> MetricAdded { get; set; }

        void RecordCount(string methodName, string metric, double count);
        void RecordCount(string methodName, string metric, double count, IDictionary<string, string> additionalProperties);

        void RecordPriorityCount(string methodName, string metric, double count);
        void RecordPriorityCount(string methodName, string metric, double count, IDictionary<string, string> additionalProperties);

        /// <summary>
        /// Durations are TimeSpan values, where one tick is 100 ns, so 1 ms is 10,000 ticks.
        /// </summary>
        void RecordDuration(string methodName, string metric, TimeSpan duration);
        void RecordDuration(string methodName, string metric, TimeSpan duration, IDictionary<string, string> additionalProperties);

        MetricsReport CreateReport(string methodName);

        void Report();

        /// <summary>
        /// Trims pending metrics.
        /// This is an internal method used only by the MetricsReportingService.
        /// </summary>
        void TrimPendingMetrics();

        /// <summary>
        /// Sets the LimitMaximumPendingEntries for Buffer.
        /// </summary>
        /// <param name="shouldLimit">Limits or Sets value</param>
        void SetLimitMaximumPendingEntries(bool shouldLimit);

        /// <summary>
        /// Sets the region to which the metrics should be sent.
        /// This is an internal method used only by the MetricsReportingService.
        /// </summary>
        /// <param name="region">The region for which metrics need to be reported</param>
        void SetRegion(RegionEndpoint region);

        /// <summary>
        /// Add a metric to the MetricReport before it is sent.
        /// These methods are not thread safe and should only be used after metrics are sent to the reporting service.
        /// This is an internal method used only by the MetricsReportingService.
        /// </summary>
        /// <param name="key">Key of the property to be added</param>
        /// <param name="value">Value of the property to be added</param>
        void AddUpdateProperty(string key, string value);

        /// <summary>
        /// Remove a metric from the MetricReport before it is sent.
        /// These methods are not thread safe and should only be used after metrics are sent to the reporting service.
        /// This is an internal method used only by the MetricsReportingService.
        /// </summary>
        /// <param name="key">Key of the property to be removed</param>
        void RemoveProperty(string key);
    }
}
