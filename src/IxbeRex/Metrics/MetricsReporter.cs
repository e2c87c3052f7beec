using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Amazon;
using IxbeRex.SystemProperties;
using IxbeRex.Util;
using log4net;

namespace IxbeRex.Metrics
{
    /// <summary>
    /// Buffers the metrics that its reports record and hands them to the recorder on <see cref="Report"/>.
    /// Metrics wait in a queue or, when a circular buffer is given, in that buffer, which keeps only the newest ones.
    /// </summary>
    public class MetricsReporter : IMetricsReporter
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MetricsReporter));

        /// <summary>
        /// How many metrics may wait in the queue when the pending entries are limited.
        /// </summary>
        public const int MAXIMUM_PENDING_ENTRIES = 10000;

        private const string DATASET = "Prod";

        private readonly string serviceName;
        private readonly string marketplace;
        private readonly string client;
        private readonly IRecorder recorder;
        private readonly MetricsCircularBuffer circularBuffer;
        private readonly ConcurrentQueue<Metric> pending = new ConcurrentQueue<Metric>();
        private readonly ConcurrentQueue<Metric> priorityPending = new ConcurrentQueue<Metric>();
        private readonly ConcurrentDictionary<string, string> properties = new ConcurrentDictionary<string, string>();
        private volatile bool limitMaximumPendingEntries;
        private Optional<RegionEndpoint> region = Optional.Empty<RegionEndpoint>();

        public Action<Metric> MetricAdded { get; set; }

        public MetricsReporter(string serviceName, string version, string osVersion, string dotNetVersion,
            SystemType systemType, IRecorder recorder, MetricsCircularBuffer circularBuffer = null)
        {
            this.serviceName = serviceName;
            this.marketplace = systemType.ToString();
            this.client = version;
            this.recorder = recorder;
            this.circularBuffer = circularBuffer;
            properties["version"] = version;
            properties["os"] = osVersion;
            properties["dotnet"] = dotNetVersion;
        }

        public void RecordCount(string methodName, string metric, double count)
        {
            RecordCount(methodName, metric, count, null);
        }

        public void RecordCount(string methodName, string metric, double count, IDictionary<string, string> additionalProperties)
        {
            Add(pending, methodName, metric, count, Unit.COUNT, additionalProperties);
        }

        public void RecordPriorityCount(string methodName, string metric, double count)
        {
            RecordPriorityCount(methodName, metric, count, null);
        }

        public void RecordPriorityCount(string methodName, string metric, double count, IDictionary<string, string> additionalProperties)
        {
            Add(priorityPending, methodName, metric, count, Unit.COUNT, additionalProperties);
        }

        public void RecordDuration(string methodName, string metric, TimeSpan duration)
        {
            RecordDuration(methodName, metric, duration, null);
        }

        public void RecordDuration(string methodName, string metric, TimeSpan duration, IDictionary<string, string> additionalProperties)
        {
            Add(pending, methodName, metric, duration.TotalMilliseconds, Unit.DURATION, additionalProperties);
        }

        public MetricsReport CreateReport(string methodName)
        {
            return new MetricsReport(this, methodName);
        }

        /// <summary>
        /// Hands the pending metrics to the recorder.
        /// </summary>
        public void Report()
        {
            try
            {
                var batch = new List<Metric>();
                Metric metric;
                while (priorityPending.TryDequeue(out metric))
                {
                    batch.Add(metric);
                }
                while (pending.TryDequeue(out metric))
                {
                    batch.Add(metric);
                }
                if (batch.Count > 0)
                {
                    recorder.Record(batch);
                }
                if (circularBuffer != null)
                {
                    var block = circularBuffer.TakeBlock();
                    if (block.Count > 0)
                    {
                        recorder.Record(block);
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Error("Failed to record the metrics", e);
            }
        }

        /// <summary>
        /// Drops the oldest pending metrics past the maximum, when the pending entries are limited.
        /// Priority metrics are kept.
        /// </summary>
        public void TrimPendingMetrics()
        {
            Metric dropped;
            int droppedCount = 0;
            while (limitMaximumPendingEntries && pending.Count > MAXIMUM_PENDING_ENTRIES && pending.TryDequeue(out dropped))
            {
                droppedCount++;
            }
            if (droppedCount > 0)
            {
                LOG.Warn($"Dropped {droppedCount} pending metrics");
            }
        }

        public void SetLimitMaximumPendingEntries(bool shouldLimit)
        {
            limitMaximumPendingEntries = shouldLimit;
        }

        public void SetRegion(RegionEndpoint region)
        {
            this.region = Optional.OfNullable(region);
        }

        public void AddUpdateProperty(string key, string value)
        {
            properties[key] = value;
        }

        public void RemoveProperty(string key)
        {
            string removed;
            properties.TryRemove(key, out removed);
        }

        private void Add(ConcurrentQueue<Metric> queue, string methodName, string metricName, double value, Unit unit,
            IDictionary<string, string> additionalProperties)
        {
            var metric = new Metric(region, DATASET, marketplace, serviceName, methodName, client, metricName, string.Empty,
                value, unit.ToString(), new Dictionary<string, string>(properties),
                additionalProperties == null ? new Dictionary<string, string>() : new Dictionary<string, string>(additionalProperties));
            if (circularBuffer != null && queue == pending)
            {
                circularBuffer.Add(metric);
            }
            else
            {
                queue.Enqueue(metric);
            }
            MetricAdded?.Invoke(metric);
        }
    }
}
