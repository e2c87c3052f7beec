/*
 * Presents two metrics reporters as one. Recording calls and CreateReport go to whichever reporter
 * is active: the concurrent-queue reporter at first, then whichever one
 * CircularBufferMetricsReporterFeatureChanged selects. Calls that flush, trim or configure go to
 * both reporters, so metrics still pending in the inactive one are sent, and settings stay the
 * same after a switch.
 */
using Amazon;
using System;
using System.Collections.Generic;

namespace IxbeRex.Metrics
{
    public class CompoundMetricsReporter : IMetricsReporter
    {
        private readonly IMetricsReporter concurrentQueueMetricsReporter;
        private readonly IMetricsReporter circularBufferMetricsReporter;

        /// <summary>
        /// Volatile so that a switch made on one thread is seen by recording threads without a
        /// lock; a call that has already read the field finishes on the reporter it read.
        /// </summary>
        private volatile IMetricsReporter activeMetricsReporter ;

        public CompoundMetricsReporter(IMetricsReporter concurrentQueueMetricsReporter,
            IMetricsReporter circularBufferMetricsReporter)
        {
            this.concurrentQueueMetricsReporter = concurrentQueueMetricsReporter;
            this.circularBufferMetricsReporter = circularBufferMetricsReporter;

            activeMetricsReporter = concurrentQueueMetricsReporter;
        }

        /// <summary>
        /// Can be called any number of times; passing the same value again just selects the same
        /// reporter again.
        /// </summary>
        public void CircularBufferMetricsReporterFeatureChanged(bool enabled)
        {
            if (enabled)
            {
                activeMetricsReporter = circularBufferMetricsReporter;
            }
            else
            {
                activeMetricsReporter = concurrentQueueMetricsReporter;
            }
        }

        /// <summary>
        /// The setter goes to both reporters so that the callback is still in place after a switch;
        /// the getter returns only the active reporter's callback.
        /// </summary>
        public Action<Metric> MetricAdded
        {
            get
            {
                return activeMetricsReporter.MetricAdded;
            }
            set
            {
                concurrentQueueMetricsReporter.MetricAdded = value;
                circularBufferMetricsReporter.MetricAdded = value;
            }
        }

        public void RecordCount(String methodName, String metric, double count)
        {
            activeMetricsReporter.RecordCount(methodName, metric, count);
        }

        public void RecordCount(String methodName, String metric, double count,
            IDictionary<string, string> additionalProperties)
        {
            activeMetricsReporter.RecordCount(methodName, metric, count, additionalProperties);
        }

        public void RecordPriorityCount(String methodName, String metric, double count)
        {
            activeMetricsReporter.RecordPriorityCount(methodName, metric, count);
        }

        public void RecordPriorityCount(String methodName, String metric, double count,
            IDictionary<string, string> additionalProperties)
        {
            activeMetricsReporter.RecordPriorityCount(methodName, metric, count, additionalProperties);
        }

        public void RecordDuration(String methodName, String metric, TimeSpan duration)
        {
            activeMetricsReporter.RecordDuration(methodName, metric, duration);
        }

        public void RecordDuration(String methodName, String metric, TimeSpan duration,
            IDictionary<string, string> additionalProperties)
        {
            activeMetricsReporter.RecordDuration(methodName, metric, duration, additionalProperties);
        }

        /// <summary>
        /// The report comes from the reporter that is active at the moment of the call.
        /// </summary>
        public MetricsReport CreateReport(String methodName)
        {
            return activeMetricsReporter.CreateReport(methodName);
        }

        /// <summary>
        /// Both reporters are flushed because metrics recorded before a switch may still be waiting
        /// in the reporter that is now inactive.
        /// </summary>
        public void Report()
        {
            concurrentQueueMetricsReporter.Report();
            circularBufferMetricsReporter.Report();
        }

        public void TrimPendingMetrics()
        {
            concurrentQueueMetricsReporter.TrimPendingMetrics();
            circularBufferMetricsReporter.TrimPendingMetrics();
        }

        /// <summary>
        /// Sent to both so that the limit setting holds whichever reporter becomes active later.
        /// </summary>
        public void SetLimitMaximumPendingEntries(bool shouldLimit)
        {
            concurrentQueueMetricsReporter.SetLimitMaximumPendingEntries(shouldLimit);
            circularBufferMetricsReporter.SetLimitMaximumPendingEntries(shouldLimit);
        }

        public void SetRegion(RegionEndpoint region)
        {
            concurrentQueueMetricsReporter.SetRegion(region);
            circularBufferMetricsReporter.SetRegion(region);
        }

        /// <summary>
        /// Properties are mirrored in both reporters so that metrics recorded after a switch carry
        /// the same properties.
        /// </summary>
        public void AddUpdateProperty(string key, string value)
        {
            concurrentQueueMetricsReporter.AddUpdateProperty(key, value);
            circularBufferMetricsReporter.AddUpdateProperty(key, value);
        }

        public void RemoveProperty(string key)
        {
            concurrentQueueMetricsReporter.RemoveProperty(key);
            circularBufferMetricsReporter.RemoveProperty(key);
        }
    }
}
