/*
 * Holds one timed span: its name, caller source, a backslash-separated path and depth in the
 * nesting tree, wall-clock start and stop times, and a Stopwatch-based duration. Start derives the
 * path and depth from the parent and records both clocks, Complete computes the duration, and
 * Dispose runs whatever callback the profiler attached, so a using block ends the measurement.
 */
using System;
using System.Diagnostics;

namespace EvmeLor
{
    public class ProfilerMeasurement : IDisposable
    {
        /// <summary>
        /// Integer division drops the fraction; for example, 1e9 / 10,000,000 Hz gives 100 ns per
        /// tick.
        /// </summary>
        public static readonly long NanosecondsPerTick = (long)1e9 / Stopwatch.Frequency;
        public static readonly ProfilerMeasurement Empty = new ProfilerMeasurement();
        public static readonly ProfilerMeasurement Singleton = new ProfilerMeasurement();

        public long StartTimestamp;

        public Action DisposeCallback { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime StopTime { get; set; }
        public string MeasurementName { get; set; }
        public string MethodName { get; set; }
        public string SourceFilePath { get; set; }
        public int SourceLineNumber { get; set; }
        public string MeasurementPath { get; set; }
        public int MeasurementDepth { get; set; }
        public string ParameterString { get; set; }
        public string Message { get; set; }
        public long DurationNanoseconds { get; set; }

        public void Start(ProfilerMeasurement parentMeasurement)
        {
            if (MeasurementName == null)
            {
                MeasurementName = MethodName;
            }

            // With no benchmark measure name, a root "Run" gets the path \Run and its child "Load"
            // gets \Run\Load at depth 1.
            MeasurementPath = (parentMeasurement?.MeasurementPath ?? Benchmark.BenchmarkMeasureName ?? string.Empty) + "\\" + MeasurementName;
            MeasurementDepth = parentMeasurement != null ? parentMeasurement.MeasurementDepth + 1 : 0;

            StartTime = DateTime.Now;
            StartTimestamp = Stopwatch.GetTimestamp();
        }

        public void Complete()
        {
            StopTime = DateTime.Now;
            DurationNanoseconds = (Stopwatch.GetTimestamp() - StartTimestamp) * NanosecondsPerTick;
        }

        #region IDisposable Support
        public void Dispose()
        {
            DisposeCallback?.Invoke();
        }
        #endregion
    }
}
