using CommandLine;


namespace EvmeLor
{
    /// <summary>
    /// Does not generate report, but rather dump the benchmark data into logs for continuous monitoring of performance.
    /// </summary>
    [Verb("benchmark-continuous", HelpText = "continuously monitor CBFS performance.")]
    public class ContinuousBenchmarkCase : BaseBenchmarkCase
    {
        /// <summary>
        /// These constants feed both the Option default and the property initializer, so the two
        /// defaults always agree.
        /// </summary>
        private const long DefaultBatchSize = 1000;

        private const long DefaultFileSize = 100000;

        /// <summary>
        /// This is continuous measurement, no upload will occur.
        /// </summary>
        public override string UploadMetricName
        {
            get { return null; }
            // Only null is accepted, so assigning any upload name in continuous mode throws.
            set
            {
                if (value != null)
                {
                    throw new System.NotSupportedException("Metrics upload not supported in continuous mode.");
                }
            }
        }

        /// <summary>
        /// Like the next two overrides, this is pinned to false. Assigning false is a no-op and
        /// assigning true throws.
        /// </summary>
        public override bool DisableLaunchDrive
        {
            get => false;
            set {
                if (value)
                {
                    throw new System.NotSupportedException("Work Drive is always launched in continuous mode.");
                }
            }
        }

        public override bool DisableOutputStatistics
        {
            get => false;
            set
            {
                if (value)
                {
                    throw new System.NotSupportedException("Statistics is always generated in continuous mode.");
                }
            }
        }

        public override bool DisableGenerateReport
        {
            get => false;
            set
            {
                if (value)
                {
                    throw new System.NotSupportedException("Reports are always generated in continuous mode.  It always generate reports.");
                }
            }
        }

        /// <summary>
        /// The number of log entry to be cached before writing to file.
        /// </summary>
        [Option("batch-size", Default = DefaultBatchSize, HelpText = "Number of log/measurements to cache in memory before flushed to file system.")]
        public long BatchSize { get; set; } = DefaultBatchSize;

        /// <summary>
        /// Each file written will be split after this count.
        /// </summary>
        [Option("file-size", Default = DefaultFileSize, HelpText = "Number of log/measurements to write per file.  Once exceeded, another file is created.")]
        public long MaxEntryPerFileSize { get; set; } = DefaultFileSize;

        public override void StartBenchmark()
        {
            // Falls back to the drive log path only when no folder was given explicitly.
            if (OutputFolderPath == null)
            {
                // set to the log folder...  this must be set separately!
                OutputFolderPath = Benchmark.DriveLogFilePath;
            }

            // The output folder is chosen before the base start runs, so that start sees the final
            // value.
            base.StartBenchmark();
        }
    }
}
