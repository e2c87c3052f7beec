using System;
using System.Collections.Generic;
using System.Diagnostics;
using IxbeRex.SystemProperties;
using Newtonsoft.Json;

namespace IxbeRex.Metrics
{
    /// <summary>
    /// The metrics of one method: each metric is recorded through the reporter that created the report,
    /// with the report's method name and properties.
    /// </summary>
    public class MetricsReport
    {
        /// <summary>
        /// The reporter that created the latest report. A report that is read back from storage (e.g. with a journal
        /// entry) records through it, as the reporter that created the report is gone.
        /// </summary>
        private static volatile IMetricsReporter latestReporter =
            new MetricsReporter("", "", "", "", SystemType.PC, new NullRecorder());

        [JsonIgnore]
        public IMetricsReporter MetricsReporter { get; set; }

        public string MethodName { get; set; }

        public IDictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();

        private readonly Stopwatch sinceStart = Stopwatch.StartNew();

        public MetricsReport(IMetricsReporter metricsReporter, string methodName)
        {
            MetricsReporter = latestReporter = metricsReporter;
            MethodName = methodName;
        }

        [JsonConstructor]
        private MetricsReport(string methodName)
        {
            MetricsReporter = latestReporter;
            MethodName = methodName;
        }

        public void AddCount(string metric, double count = 1)
        {
            MetricsReporter.RecordCount(MethodName, metric, count, Properties);
        }

        public void AddPriorityCount(string metric, double count)
        {
            MetricsReporter.RecordPriorityCount(MethodName, metric, count, Properties);
        }

        public void AddDuration(string metric, TimeSpan duration)
        {
            MetricsReporter.RecordDuration(MethodName, metric, duration, Properties);
        }

        public void AddDurationSinceReportStart(string metric)
        {
            AddDuration(metric, sinceStart.Elapsed);
        }

        public void AddSuccess(string metric)
        {
            AddCount(metric + ".Success", 1);
        }

        /// <summary>
        /// Counts a failure under the given name; the cause (an exception's type, or the cause itself) goes into the properties.
        /// </summary>
        public void AddFailure(string metric, object cause = null)
        {
            var properties = new Dictionary<string, string>(Properties);
            if (cause != null)
            {
                properties["cause"] = cause is Exception ? cause.GetType().Name : cause.ToString();
            }
            MetricsReporter.RecordCount(MethodName, metric, 1, properties);
        }
    }
}
