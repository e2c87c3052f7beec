/*
 * Collects one benchmark case run into CSV log and measurement files, a per-path statistics file
 * and a list of named metrics. OnBenchmarkStarted opens both file collectors, optionally hooks
 * log4net and application metrics, and starts the root measurement. Completed measurements and
 * lock durations are written as CSV lines and folded into _measurementStats, keyed by path.
 * OnBenchmarkCompleted must follow: it closes the root, records the upload metric, unhooks the
 * interceptors, writes the summary to the log and the console, stops both collectors, writes the
 * statistics file and hands every metric to the executor's BenchmarkMetricAdded delegate.
 */
using EvmeLor.ExplorerCases;
using EvmeLor.SystemCases;
using CommandLine;
using log4net;
using log4net.Repository.Hierarchy;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text;
using System.Threading;

namespace EvmeLor
{
    public class BenchmarkReport : IBenchmarkReport
    {
       /// <summary>
       /// These limits are read by the Logs and Measurements field initializers, so changing them
       /// affects only reports constructed afterwards.
       /// </summary>
       public static int LogMaxCacheItemCount = 10000;
        public static int LogMaxFileItemCount = 100000;
        public static int MeasureMaxCacheItemCount = 10000;
        public static int MeasureMaxFileItemCount = 100000;

        /// <summary>
        /// Running aggregate for one measurement path. Min starts at long.MaxValue, so the first
        /// sample always replaces it.
        /// </summary>
        protected class MeasurementStats
        {
            public int MeasurementDepth;
            public string MeasurementPath;
            public string MeasurementName;
            public long Max;
            public long Min = long.MaxValue;
            public long Count;
            public long Total;
        }

        /// <summary>
        /// One named duration queued by AddMetric, shown later by GetMetricsSummary and passed to
        /// BenchmarkMetricAdded. Properties is never null when the entry is created through
        /// AddMetric.
        /// </summary>
        protected class MetricInfo
        {
            public string MethodName; // benchmark case method name
            public string MetricName;
            public string Description;
            public TimeSpan Duration;
            public IDictionary<string, string> Properties;
        } 

        /// <summary>
        /// Receives DateTime.Now ticks at start and stop, plus the start and stop ticks of each
        /// qualifying top-level CBFS measurement. Its busy and idle totals are turned into
        /// nanoseconds in GetReportSummary.
        /// </summary>
        protected DurationCalculator CBFSDurationCalulator = new DurationCalculator();

        /// <summary>
        /// Rows follow LogCSVHeader. The collector is started on LogFilePath in OnBenchmarkStarted
        /// and stopped in OnBenchmarkCompleted.
        /// </summary>
        protected ItemToFileCollector Logs = new ItemToFileCollector
        {
            MaxCacheItemCount = LogMaxCacheItemCount,
            MaxFileItemCount = LogMaxFileItemCount,
            NewFileHeader = LogCSVHeader
        };
        /// <summary>
        /// Rows follow MeasurementCSVHeader. The collector is started on MeasurementFilePath and
        /// stopped together with Logs.
        /// </summary>
        protected ItemToFileCollector Measurements = new ItemToFileCollector
        {
            MaxCacheItemCount = MeasureMaxCacheItemCount,
            MaxFileItemCount = MeasureMaxFileItemCount,
            NewFileHeader = MeasurementCSVHeader
        };

        /// <summary>
        /// Keyed by MeasurementPath, so every measurement that shares a path folds into one row of
        /// the statistics file.
        /// </summary>
        private IDictionary<string, MeasurementStats> _measurementStats = new Dictionary<string, MeasurementStats>();
        protected IList<MetricInfo> BenchmarkMetrics { get; set; } = new List<MetricInfo>();
        /// <summary>
        /// Each entry adds two spaces, running from depth 0 (empty) up to depth 20 (40 spaces).
        /// </summary>
        private static string[] _indents = new string[]
        {
            string.Empty,
            "  ",
            "    ",
            "      ",
            "        ",
            "          ",
            "            ",
            "              ",
            "                ",
            "                  ",
            "                    ",
            "                      ",
            "                        ",
            "                          ",
            "                            ",
            "                              ",
            "                                ",
            "                                  ",
            "                                    ",
            "                                      ",
            "                                        "
        };

        /// <summary>
        /// Depth is clamped to the last entry, so depth 25 returns the same 40 spaces as depth 20.
        /// </summary>
        public static string GetIndentation(int depth) => _indents[Math.Min(depth, _indents.Length - 1)];

        public ProfilerMeasurement RootMeasurement { get; private set; }
        public bool Failed { get;  set; }
        public Exception Exception { get;  set; }
        public string ReferenceMessage { get;  set; }
        protected BaseBenchmarkCase _benchmarkCase { get; set; }
        /// <summary>
        /// Non-null only while the log4net appender is installed. The null checks in the add and
        /// remove methods make repeated calls do nothing.
        /// </summary>
        private Log4NetCallbackAppender _applicationLogAppender;
        /// <summary>
        /// Holds the text cached by GetReportSummary and stays null until that method is first
        /// called.
        /// </summary>
        private string _reportSummary;


        public BenchmarkReport(BaseBenchmarkCase benchmarkCase)
        {
            _benchmarkCase = benchmarkCase;
        }
        public const string MetricName_BenchmarkPrefix = "Benchmark.";
        protected const string LogCSVHeader = "Timestamp, ThreadId, Severity, Message, ExceptionType, ExceptionMessage, SourceCode";
        protected const string MeasurementCSVHeader = "MetricName, Value, Unit, UTCTimestamp, ThreadId, MeasurementPath, SourceCode, Parameters";

        /// <summary>
        /// Interceptors are attached before the collectors start, and both collectors start before
        /// the first AddLog, so the opening line lands in the new log file. With
        /// DisableGenerateReport set, no file is started and no interceptor is attached, but the
        /// root measurement and its log calls still happen.
        /// </summary>
        public virtual void OnBenchmarkStarted()
        {
            if (!_benchmarkCase.DisableGenerateReport)
            {
                if (_benchmarkCase.LogApplicationLog)
                {
                    AddApplicationLogInterceptor();
                }
                if (_benchmarkCase.LogApplicationMetric )
                {
                    AddApplicationMetricsInterceptor();
                }


                Logs.Start(_benchmarkCase.LogFilePath);
                Measurements.Start(_benchmarkCase.MeasurementFilePath);
            }

            // Start here and Stop in OnBenchmarkCompleted bracket the run for the calculator,
            // which receives CBFS intervals in between.
            CBFSDurationCalulator.Start(DateTime.Now.Ticks);

            // The case name serves as name, method and path, so the root's statistics row is keyed
            // by the case name.
            RootMeasurement = new ProfilerMeasurement
            {
                MeasurementName = _benchmarkCase.Name,
                MethodName = _benchmarkCase.Name,
                MeasurementPath = _benchmarkCase.Name
            };

            // A null parent marks the root, and the matching completion call in
            // OnBenchmarkCompleted also passes null.
            RootMeasurement.Start(null);
            OnMeasurementStarted(RootMeasurement, null);
            AddLog("Benchmark started: " + _benchmarkCase.Name);
        }

        /// <summary>
        /// The root is completed and logged first, so its CSV line, statistics row and final log
        /// lines are added before the collectors stop further down.
        /// </summary>
        public virtual void OnBenchmarkCompleted()
        {
            RootMeasurement.Complete();
            OnMeasurementCompleted(RootMeasurement, null);
            if ( !string.IsNullOrEmpty(_benchmarkCase.UploadMetricName))
            {
                // DurationNanoseconds is divided as an integer into whole milliseconds: 2,750,000
                // ns becomes 2 ms. A failed run gets a .Failed suffix, so Copy is stored as
                // Benchmark.Copy.Failed.
                AddMetric(_benchmarkCase.UploadMetricName + (Failed ? ".Failed" : string.Empty), TimeSpan.FromMilliseconds(RootMeasurement.DurationNanoseconds / (1000 * 1000)), methodName: RootMeasurement.MethodName);
            }
            AddLog("Benchmark completed: " + _benchmarkCase.Name + ", duration took " + string.Format("{0:n0} ns.", RootMeasurement.DurationNanoseconds));

            CBFSDurationCalulator.Stop(DateTime.Now.Ticks);

            if (!_benchmarkCase.DisableGenerateReport)
            {
                if (_benchmarkCase.LogApplicationMetric)
                {
                    // Interceptors are removed before the collectors stop, so no application log
                    // or metric arrives after Logs.Stop.
                    RemoveApplicationMetricsInterceptor();
                }

                if (_benchmarkCase.LogApplicationLog)
                {
                    RemoveApplicationLogInterceptor();
                }

                // The summary is built after the calculator has stopped and the root has
                // completed, so the cached text holds final values.
                var benchmarkCompleteMessage = "Complete run benchmark: " + _benchmarkCase.Name + Environment.NewLine +
                     GetReportSummary();

                Logs.Add(benchmarkCompleteMessage);


                Console.WriteLine(benchmarkCompleteMessage);

                Logs.Stop();
                Measurements.Stop();

                var stats = GetMeasurementStatsReport(_measurementStats);
                
                // A failure writing the statistics file goes to Fail, which sets Failed and
                // Exception. Failed was already read above for the upload metric name, so that
                // name stays as it was.
                try
                {
                    File.WriteAllText(_benchmarkCase.StatisticsFilePath, stats);
                }
                catch (Exception ex)
                {
                    this.Fail("Unable to generate statistic file.", ex);
                }
            }

            // Metrics are emitted even when report generation is disabled.
            EmitBenchmarkMetrics();
        }

        private void EmitBenchmarkMetrics()
        {
            // The delegate is read once into a local. Nothing is sent when no handler is attached,
            // and metrics go out in the order they were added.
            var emitter = Benchmark.DefaultExecutor.BenchmarkMetricAdded;
            if ( emitter != null)
            {
                foreach(var metric in BenchmarkMetrics)
                {
                    emitter.Invoke(metric.MetricName, metric.MethodName, metric.Duration, metric.Properties);
                }
            }
        }

        /// <summary>
        /// The first call builds and caches the text. Later calls return the cache unless refresh
        /// is true, so a call made before the run ends keeps those early values until it is
        /// refreshed.
        /// </summary>
        public string GetReportSummary(bool refresh = false)
        {
            if ( !refresh && _reportSummary != null)
            {
                return _reportSummary;
            }

            var resultBuilder = new StringBuilder();
            resultBuilder.AppendLine("Summary:");
            resultBuilder.AppendLine("  Start time: " + RootMeasurement.StartTime.ToString("o"));
            resultBuilder.AppendLine("  Stop time: " + RootMeasurement.StopTime.ToString("o"));
            resultBuilder.AppendLine("  Benchmark execution duration: " + string.Format("{0:n0} ns.", RootMeasurement.DurationNanoseconds));

            // Calculator values come from DateTime ticks of 100 ns each, so multiplying by
            // 1,000,000 and dividing by 10,000 scales by 100: 5 ticks gives 500 ns.
            var workDriveDuration = CBFSDurationCalulator.TotalBusyDuration * 1000 * 1000 / (10 * 1000); 
            var idleDuration = CBFSDurationCalulator.IdleDuration * 1000 * 1000 / (10 * 1000);
            resultBuilder.AppendLine("    WorkDrive CBFS handlers execution time (all threads duration):" + string.Format("{0:n0} ns.", workDriveDuration));
            resultBuilder.AppendLine("    Estimated OS and CBFS Driver overhead (CBFS handlers idle time): " + string.Format("{0:n0} ns.", idleDuration));

            string metricsSummary = GetMetricsSummary();
            // The Metrics section and the reference line appear only when they have content.
            if ( !string.IsNullOrEmpty(metricsSummary))
            {
                resultBuilder.AppendLine("Metrics:");
                resultBuilder.AppendLine(metricsSummary);
            }

            if (!string.IsNullOrEmpty(ReferenceMessage))
            {
                resultBuilder.AppendLine("  Reference measurement: " + ReferenceMessage);

            }

            _reportSummary = resultBuilder.ToString();
            return _reportSummary;
        }

        /// <summary>
        /// Returns null rather than an empty string when no metric was added. Each line shows
        /// MetricName_BenchmarkPrefix prepended to the stored name, the duration in whole
        /// milliseconds with group separators, and the description in parentheses when one exists.
        /// </summary>
        private string GetMetricsSummary(string indentPrefix = "  ")
        {
            if (BenchmarkMetrics == null || BenchmarkMetrics.Count == 0)
            {
                return null;
            }

            StringBuilder metricReport = new StringBuilder();
            foreach (var metric in BenchmarkMetrics)
            {
                var metricName = MetricName_BenchmarkPrefix + metric.MetricName;
                metricReport.AppendLine(indentPrefix + @"Metric: " + metricName + @" took " + metric.Duration.TotalMilliseconds.ToString("n0") + @" ms" + (metric.Description != null ? @"("+ metric.Description + ")" : string.Empty));
            }

            return metricReport.ToString();
        }
      
        /// <summary>
        /// A start is only logged, and only when LogMeasurement is on. Nothing reaches the
        /// measurement file or the statistics until completion.
        /// </summary>
        public virtual void OnMeasurementStarted(ProfilerMeasurement measurement, ProfilerMeasurement parentMeasurement)
        {
            if (_benchmarkCase.LogMeasurement)
            {
                AddLog("Measurement started: " + measurement.MeasurementName + " in " + measurement.MethodName + "()");
            }
        }

        /// <summary>
        /// Every completed measurement is written and counted, whether or not LogMeasurement is
        /// set.
        /// </summary>
        public virtual void OnMeasurementCompleted(ProfilerMeasurement measurement, ProfilerMeasurement parentMeasurement)
        {
            if (_benchmarkCase.LogMeasurement)
            {
                AddLog("Measurement completed: " + measurement.MeasurementName + ".  Duration: " + string.Format("{0:n0} ns", measurement.DurationNanoseconds) + ", parameters: " + (measurement.ParameterString ?? string.Empty));
            }

            AddMeasurement(measurement);

            // Only a measurement with no parent whose source path ends with Benchmark.CBFSFileName
            // adds a busy interval to the calculator.
            if (parentMeasurement == null && measurement.SourceFilePath != null && measurement.SourceFilePath.EndsWith(Benchmark.CBFSFileName))
            {
                CBFSDurationCalulator.AddInterval(measurement.StartTime.Ticks, measurement.StopTime.Ticks);
            }
        }

        /// <summary>
        /// Each call overwrites Exception with its argument, null included. The log line carries
        /// only the message.
        /// </summary>
        public virtual void Fail(string message, Exception ex = null, [CallerMemberName] string methodName = null, [CallerFilePath] string callerFilePath = null)
        {
            AddLog("FAILED: " + message);
            Failed = true;
            Exception = ex;
        }

        public virtual void AddLog(
         string message,
         DateTime? timestamp = null,
         Exception ex = null,
         TraceLevel severity = TraceLevel.Info,
         [CallerMemberName] string methodName = null,
         [CallerFilePath]string callerFilePath = null,
         [CallerLineNumber]int callerLineNumber = 0)
        {
            // A timestamp supplied by the caller, such as one from a log4net event, takes the
            // place of the current local time.
            var logTimestamp = timestamp != null ? timestamp.Value : DateTime.Now;
            var logLine =
                logTimestamp.ToString("o") + ", " +
                Thread.CurrentThread.ManagedThreadId.ToString() + ", " +
                severity.ToString() + ", " +
                (message != null ? EscapeCSVString(message) : string.Empty) + ", " +
                (ex != null ? ex.GetType().Name : string.Empty) + ", " +
                (ex != null ? EscapeCSVString(ex.Message) : string.Empty) + ", " +
                (methodName + "() in " + Path.GetFileName(callerFilePath) + (callerLineNumber > 0 ? " line " + callerLineNumber.ToString() : string.Empty));
            Logs.Add(logLine);
        }

        /// <summary>
        /// Wraps the text in double quotes and doubles each inner quote: say "hi" becomes "say
        /// ""hi""". The input must not be null.
        /// </summary>
        protected string EscapeCSVString(string str)
        {
            return "\"" + str.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Lock durations go to the measurement file and statistics only, without the log lines or
        /// the CBFS interval check of OnMeasurementCompleted.
        /// </summary>
        public virtual void AddLockDuration(ProfilerMeasurement measurement, ProfilerMeasurement parentMeasurement)
        {
            AddMeasurement(measurement);
        }


        /// <summary>
        /// Shared by completed measurements and lock durations: it writes one CSV line and updates
        /// the statistics.
        /// </summary>
        private void AddMeasurement(ProfilerMeasurement measurement)
        {
            var measurementLine = MeasurementToCsv(measurement);
            Measurements.Add(measurementLine);
            UpdateMeasurementStats(_measurementStats, measurement);
        }

        /// <summary>
        /// The first measurement of a path fixes its depth and name, and later ones with that path
        /// only update the counters. Durations of 300 and 500 ns give Count 2, Total 800, Min 300,
        /// Max 500.
        /// </summary>
        protected void UpdateMeasurementStats(IDictionary<string, MeasurementStats> statsMap, ProfilerMeasurement measurement)
        {
            MeasurementStats stats;
            if ( !statsMap.TryGetValue(measurement.MeasurementPath, out stats ) )
            {
                stats = new MeasurementStats
                {
                    MeasurementDepth = measurement.MeasurementDepth,
                    MeasurementPath = measurement.MeasurementPath,
                    MeasurementName = measurement.MeasurementName
                };
                statsMap.Add(measurement.MeasurementPath, stats);
            }

            stats.Count++;
            stats.Total += measurement.DurationNanoseconds;
            if (measurement.DurationNanoseconds < stats.Min)
            {
                stats.Min = measurement.DurationNanoseconds;
            }
            if (measurement.DurationNanoseconds > stats.Max)
            {
                stats.Max = measurement.DurationNanoseconds;
            }
        }

        /// <summary>
        /// Rows are sorted by inclusive total, largest first. The average uses integer division, so
        /// Total 801 over Count 2 shows 400. Count is never zero for a stored entry, because each
        /// entry is created and counted in the same call.
        /// </summary>
        protected string GetMeasurementStatsReport(IDictionary<string, MeasurementStats> stats)
        {
            var builder = new StringBuilder();

            builder.AppendLine("Measurement Path, Measurement, Count, Inclusive Total(ns), Average(ns), Min (ns), Max(ns)");
            foreach (var stat in stats.Values
                .OrderByDescending(stat => stat.Total))
            {
                // The name column is indented by depth, so each row still shows its nesting level
                // after sorting.
                builder.AppendLine(
                    stat.MeasurementPath + ", " + 
                    GetIndentation(stat.MeasurementDepth) + stat.MeasurementName + ", " +
                    stat.Count + ", " + stat.Total + ", " + (stat.Total / stat.Count) + ", " + stat.Min + ", " + stat.Max  
                );
            }

            return builder.ToString();
        }

        protected string MeasurementToCsv(ProfilerMeasurement measure)
        {
            return GetIndentation(measure.MeasurementDepth) + measure.MeasurementName + "," +
                    (measure.DurationNanoseconds).ToString() + ",ns," +
                    measure.StartTime.ToString("o") + "," +
                    Thread.CurrentThread.ManagedThreadId.ToString() + "," +
                    measure.MeasurementPath + "," +
                    (measure.SourceFilePath != null && measure.MethodName != null ? (Path.GetFileNameWithoutExtension(measure.SourceFilePath) + "::" + measure.MethodName + " line " + measure.SourceLineNumber.ToString()) : string.Empty) + "," +
                    measure.ParameterString +
                    (measure.Message != null ? " Message: " + measure.Message : string.Empty);
        }

        /// <summary>
        /// Shared by every metric added without properties, so consumers get an empty map instead
        /// of null.
        /// </summary>
        private static readonly IDictionary<string, string> EmptyMetricProperties = new Dictionary<string, string>();
        /// <summary>
        /// Stores the name with MetricName_BenchmarkPrefix, so Copy becomes Benchmark.Copy.
        /// methodName defaults to the caller's member name.
        /// </summary>
        public virtual void AddMetric(string metricName, TimeSpan duration, string description = null, IDictionary<string, string> properties = null, [CallerMemberName] string methodName = "")
        {
           BenchmarkMetrics.Add(new MetricInfo
            {
                MethodName = methodName,
                MetricName = MetricName_BenchmarkPrefix + metricName,
                Duration = duration,
                Description = description,
                Properties = properties ?? EmptyMetricProperties
            });
        }

        private void AddApplicationMetricsInterceptor()
        {
            // Removal with a new delegate works because delegates with the same target and method
            // compare equal.
            Benchmark.DefaultExecutor.ApplicationMetricAdded += new ApplicationMetricAddedDelegate(this.OnApplicationMetricAdded);
        }

        private void RemoveApplicationMetricsInterceptor()
        {
            Benchmark.DefaultExecutor.ApplicationMetricAdded -= new ApplicationMetricAddedDelegate(this.OnApplicationMetricAdded);
        }

        /// <summary>
        /// Forwards to AddLog at Info level. A metric Latency with value 12.5 and unit ms logs
        /// "Application metric - Latency Value: 12.5,ms".
        /// </summary>
        private void OnApplicationMetricAdded(string metricName, string methodName, double value, string unit)
        {
            var message = "Application metric - " + metricName + " Value: " + value.ToString() + "," + unit;
            this.AddLog(message, methodName: methodName);
        }

        /// <summary>
        /// Returns early when the appender is already installed. The root level is set to All so
        /// every event reaches the appender, and Configured is set so log4net treats the repository
        /// as set up.
        /// </summary>
        private void AddApplicationLogInterceptor()
        {
            if (_applicationLogAppender != null)
            {
                return;
            }
            _applicationLogAppender = new Log4NetCallbackAppender();
            _applicationLogAppender.AppendCallback = new AppendLogDelegate(OnApplicationLogAdded);
            var hierarchy = (Hierarchy)LogManager.GetRepository();
            hierarchy.Root.Level = log4net.Core.Level.All;
            hierarchy.Root.AddAppender(_applicationLogAppender);
            hierarchy.Configured = true;
        }

        /// <summary>
        /// Detaches the appender and drops both references. The root level set at install is left
        /// unchanged.
        /// </summary>
        private void RemoveApplicationLogInterceptor()
        {
            if ( _applicationLogAppender == null)
            {
                return;
            }
            var hierarchy = (Hierarchy)LogManager.GetRepository();

            hierarchy.Root.RemoveAppender(_applicationLogAppender);
            hierarchy.Configured = true;
            _applicationLogAppender.AppendCallback = null; 
            _applicationLogAppender = null;
        }

        private void OnApplicationLogAdded(log4net.Core.LoggingEvent log)
        {
            // Info, Error and Warn map to the matching TraceLevel. Any other level, such as Debug
            // or Fatal, maps to Verbose.
            var logServerity = log.Level == log4net.Core.Level.Info ? TraceLevel.Info : (log.Level == log4net.Core.Level.Error ? TraceLevel.Error : (log.Level == log4net.Core.Level.Warn ? TraceLevel.Warning : TraceLevel.Verbose));
            this.AddLog(log.RenderedMessage, log.TimeStamp, log.ExceptionObject, logServerity, log.LocationInformation.MethodName, log.LocationInformation.FileName + " line " + log.LocationInformation.LineNumber);
        }
    }
}
