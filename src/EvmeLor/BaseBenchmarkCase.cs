/*
 * Runs one benchmark case from start to finish. Options bound by the CommandLine attributes shape
 * the report output. StartBenchmark fills in any missing name and paths, creates the output
 * folder, runs Setup, attaches this case's Report to the shared Profiler.Default delegates and
 * enables the profiler, then tells the report the benchmark started and calls Run.
 * CompleteBenchmark finishes the report and then, whatever happens, detaches the handlers and
 * calls Cleanup. Subclasses override Setup, Run and Cleanup, and CopySetting lets one case take
 * its output options from another.
 */
using log4net.Appender;
using System;
using System.IO;

namespace EvmeLor
{
    /// <summary>
    /// StartBenchmark and CompleteBenchmark must be called in that order on the same instance,
    /// because only CompleteBenchmark detaches the profiler handlers that StartBenchmark attaches.
    /// </summary>
    public abstract class BaseBenchmarkCase : IBenchmarkCase
    {
        public const string BenchmarkVerbPrefix = "benchmark-";

        public string Name { get; set; }

        [CommandLine.Option("upload-metric", HelpText = "Metric name for uploading the measurement duration to PMET.  Default is empty for no upload.  Specify a metric name to upload the result.  The prefix Benchmark. will be added to the metric name.")]
        public virtual string UploadMetricName { get; set; }

        /// <summary>
        /// When this is still null, StartBenchmark sets it to a BenchmarkReports folder under the
        /// user profile.
        /// </summary>
        [CommandLine.Option("output-folder", HelpText = "Path of folder where benchmark reports will be stored.  Default is 'BenchmarkReports' in user profile.  Requires create-report enabled.")]
        public virtual string OutputFolderPath { get; set; }

        [CommandLine.Option("no-launch-drive", HelpText = "To disable launching Work drive before running the benchmark case and just run the benchmark case (assuming WorkDrive is already running).")]
        public virtual bool DisableLaunchDrive { get; set; }

        [CommandLine.Option("no-output", HelpText = "To disable report files generation (log file, metric file, statistic file) after execution completed.")]
        public virtual bool DisableGenerateReport { get; set; }

        [CommandLine.Option("no-output-log", HelpText = "To disable log file generation.")]
        public bool DisableOutputLog { get; set; }

        [CommandLine.Option("no-output-measure", HelpText = "To disable measurement file generation.")]
        public bool DisableOutputMeasurement { get; set; }

        [CommandLine.Option("no-output-stats", HelpText = "To disable statistics file generation.")]
        public virtual bool DisableOutputStatistics { get; set; }

        [CommandLine.Option("output-init", HelpText = "To generate report files for initialization.  Initialization measures start-up time when the application launches.")]
        public virtual bool GenerateInitializationReport { get; set; }

        [CommandLine.Option("log-measure", HelpText = "To enable logging each measurements in the log file.  Logging measurement significantly increases the size of the log file.")]
        public bool LogMeasurement { get; set; }

        [CommandLine.Option("log-app-logs", HelpText = "To enable capturing existing application logs to the benchmark log file.")]
        public bool LogApplicationLog { get; set; }

        [CommandLine.Option("log-app-metrics", HelpText = "To enable capturing existing application metrics to the benchmark log file.")]
        public bool LogApplicationMetric { get; set; }

        /// <summary>
        /// Set once by StartBenchmark and shared by the three report file names, so all files from
        /// one run start with the same prefix.
        /// </summary>
        private string OutputFilePrefix { get; set; }

        public string LogFilePath { get; set; }

        public string MeasurementFilePath { get; set; }

        public string StatisticsFilePath { get; set; }

        private IBenchmarkReport _report;

        /// <summary>
        /// Created lazily on first read as a BenchmarkReport bound to this case. Replacing it
        /// between StartBenchmark and CompleteBenchmark means the removal in UnhookupProfiler
        /// targets a different instance than the one that was hooked up.
        /// </summary>
        public IBenchmarkReport Report 
        {
            get
            {
                if (_report == null)
                {
                    _report = new BenchmarkReport(this);
                }
                return _report;
            }
            set
            {
                _report = value;
            }
        }

        /// <summary>
        /// Default no-op hooks for subclasses. Setup runs before the profiler is hooked up, Run
        /// runs after OnBenchmarkStarted, and Cleanup runs last in CompleteBenchmark.
        /// </summary>
        public virtual void Setup() { return; }

        public virtual void Run() { return; }

        public virtual void Cleanup() { return; }

        /// <summary>
        /// Each default below is applied only while the value is still null, so values from the
        /// command line or CopySetting are kept.
        /// </summary>
        public virtual void StartBenchmark()
        {
            if (Name == null)
            {
                Name = this.GetType().Name;
            }
            if (OutputFolderPath == null)
            {
                OutputFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "BenchmarkReports");
            }
            if (OutputFilePrefix == null)
            {
                // The round-trip ("o") time has its colons replaced by underscores, because colons
                // are not allowed in Windows file names; a time part like 10:15:30 becomes
                // 10_15_30, followed by "_" and the case name.
                OutputFilePrefix = DateTime.Now.ToString("o").Replace(':', '_') + "_" + Name;
            }
            if (LogFilePath == null)
            {
                LogFilePath = Path.Combine(OutputFolderPath, OutputFilePrefix + "_Log.txt");
            }
            if (MeasurementFilePath == null)
            {
                MeasurementFilePath = Path.Combine(OutputFolderPath, OutputFilePrefix + "_Measurements.csv");
            }
            if (StatisticsFilePath == null)
            {
                StatisticsFilePath = Path.Combine(OutputFolderPath, OutputFilePrefix + "_Stats.csv");
            }
            // The folder is created only when reports are enabled, but the file paths above are
            // filled in either way.
            if (!DisableGenerateReport)
            {
                Directory.CreateDirectory(OutputFolderPath);
            }

            // Setup runs before the handlers are attached and the profiler is enabled, so its
            // measurements do not reach this Report through them.
            Setup();
            HookupProfiler(this);

            Report.OnBenchmarkStarted();
            
            Run();
        }

        /// <summary>
        /// The catch turns a failure in OnBenchmarkCompleted into a Fail entry on the same report.
        /// The finally block still detaches the handlers and runs Cleanup, including when Fail
        /// itself throws.
        /// </summary>
        public virtual void CompleteBenchmark()
        {
            try
            {
                Report.OnBenchmarkCompleted();
            }
            catch (Exception ex)
            {
                Report.Fail("Benchmark case clean up failed.", ex);
            }
            finally
            {
                UnhookupProfiler(this);
                Cleanup();
            }
        }

        /// <summary>
        /// Adds the Report's methods to the four multicast delegates of the process-wide
        /// Profiler.Default and then enables it; Delegate.Combine keeps any handlers added by
        /// others.
        /// </summary>
        private void HookupProfiler(IBenchmarkCase benchmarkCase)
        {
            IPerformanceProfiler defaultProfiler = Profiler.Default;
            defaultProfiler.LockAdded = (MeasurementDelegate)Delegate.Combine(defaultProfiler.LockAdded, new MeasurementDelegate(benchmarkCase.Report.AddLockDuration));
            defaultProfiler.LogAdded = (LogDelegate)Delegate.Combine(defaultProfiler.LogAdded, new LogDelegate(benchmarkCase.Report.AddLog));
            defaultProfiler.MeasurementStarted = (MeasurementDelegate)Delegate.Combine(defaultProfiler.MeasurementStarted, new MeasurementDelegate(benchmarkCase.Report.OnMeasurementStarted));
            defaultProfiler.MeasurementCompleted = (MeasurementDelegate)Delegate.Combine(defaultProfiler.MeasurementCompleted, new MeasurementDelegate(benchmarkCase.Report.OnMeasurementCompleted));
            Profiler.Default.Enabled = true;
        }

        /// <summary>
        /// Disables Profiler.Default first, so no event fires while handlers are being removed;
        /// this switch is global and affects every subscriber. Delegate.Remove matches on target
        /// and method, so the new delegates built on the same Report remove the ones added at
        /// hookup.
        /// </summary>
        private void UnhookupProfiler(IBenchmarkCase benchmarkCase)
        {
            Profiler.Default.Enabled = false;
            IPerformanceProfiler defaultProfiler = Profiler.Default;
            defaultProfiler.LockAdded = (MeasurementDelegate)Delegate.Remove(defaultProfiler.LockAdded, new MeasurementDelegate(benchmarkCase.Report.AddLockDuration));
            defaultProfiler.LogAdded = (LogDelegate)Delegate.Remove(defaultProfiler.LogAdded, new LogDelegate(benchmarkCase.Report.AddLog));
            defaultProfiler.MeasurementStarted = (MeasurementDelegate)Delegate.Remove(defaultProfiler.MeasurementStarted, new MeasurementDelegate(benchmarkCase.Report.OnMeasurementStarted));
            defaultProfiler.MeasurementCompleted = (MeasurementDelegate)Delegate.Remove(defaultProfiler.MeasurementCompleted, new MeasurementDelegate(benchmarkCase.Report.OnMeasurementCompleted));
        }

        /// <summary>
        /// Copies nine output and logging options. Name, UploadMetricName,
        /// GenerateInitializationReport, the three file paths and Report are not copied, so each
        /// case keeps its own values or gets defaults in StartBenchmark.
        /// </summary>
        public virtual void CopySetting(BaseBenchmarkCase testCase)
        {
            OutputFolderPath = testCase.OutputFolderPath;
            DisableLaunchDrive = testCase.DisableLaunchDrive;
            DisableGenerateReport = testCase.DisableGenerateReport;
            DisableOutputLog = testCase.DisableOutputLog;
            DisableOutputMeasurement = testCase.DisableOutputMeasurement;
            DisableOutputStatistics = testCase.DisableOutputStatistics;
            LogMeasurement = testCase.LogMeasurement;
            LogApplicationLog = testCase.LogApplicationLog;
            LogApplicationMetric = testCase.LogApplicationMetric;
        }
    }
}
