using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using log4net.Core;

namespace EvmeLor
{
    /// <summary>
    /// Main entry of the benchmark library.  An instance of this class is exposed via the namespace.
    /// </summary>
    public static class Benchmark
    {

        public static IBenchmarkExecutor DefaultExecutor { get; set; }=  new BenchmarkExecutor();
        /// <summary>
        /// Returns the drive's mapped path (Drive/SharedWithMe).
        /// </summary>
        public static string DriveSharedWithMePath { get; set; }

        /// <summary>
        /// Returns the path of the mounted drive to the user document.
        /// </summary>
        public static string DriveMyDocumentPath { get; set; }

        /// <summary>
        /// Return the path of the driver's logs.
        /// </summary>
        public static string DriveLogFilePath { get; set; }


        private static string _driveCachePath;

        /// <summary>
        /// Returns the path of drive's cache.
        /// </summary>
        public static string DriveCachePath
        {
            get => _driveCachePath;
            set
            {
                if (!IsWindows)
                {
                    throw new NotSupportedException("Only supported in windows.");
                }

                _driveCachePath = value;
            }
        }

        /// <summary>
        /// The manager of the file system.
        /// </summary>
        public static string CBFSFileName { get; set; } = "\\FileSystemManager.cs";

        public static IBenchmarkShellHelper ShellHelper { get; set; }

        public static bool IsWindows { get; set; }

        /// <summary>
        /// This marker shows what measurement we are currently capturing.  Currently this marker is shared across threads.  It
        ///  will be reset back to null when a benchmark is disposed.
        ///  
        /// Note that this is an approximation and obviously it is not totally accurate.  Once we have existing benchmark that is running
        /// and if we start a new benchmark with the same instance, this marker will have the latest name and the measured byte.  This means
        /// that the measured byte for the previous benchmark can be considered a "pollution" and over estimated.
        /// </summary>
        internal static string BenchmarkMeasureName;

        public static ProfilerMeasurement Measure(
    string param1Name = null, object param1Value = null,
            string param2Name = null, object param2Value = null,
            string param3Name = null, object param3Value = null,
            string param4Name = null, object param4Value = null,
            string param5Name = null, object param5Value = null,
            string param6Name = null, object param6Value = null,
            string param7Name = null, object param7Value = null,
            string param8Name = null, object param8Value = null,
            string param9Name = null, object param9Value = null,
            string param10Name = null, object param10Value = null,
            string metricName = null,
            string message = null,
            [CallerFilePath] string callerFilePath = "",
            [CallerMemberName] string methodName = "",
            [CallerLineNumber] int lineNumber = 0)
        {
            BenchmarkMeasureName = metricName;

            ProfilerMeasurement thisMeasurement = Profiler.Measure(
                param1Name, param1Value,
                param2Name, param2Value,
                param3Name, param3Value,
                param4Name, param4Value,
                param5Name, param5Value,
                param6Name, param6Value,
                param7Name, param7Value,
                param8Name, param8Value,
                param9Name, param9Value,
                param10Name, param10Value,
                metricName, message,
                callerFilePath, methodName, lineNumber);

            // override this dispose method to clear BenchmarkMeasureName.
            Action previousCallback = thisMeasurement.DisposeCallback;
            thisMeasurement.DisposeCallback = () =>
            {
                previousCallback();
                BenchmarkMeasureName = null;
            };

            return thisMeasurement;
        }
    }

    public delegate void AppendLogDelegate(LoggingEvent loggingEvent);
    public delegate void ApplicationMetricAddedDelegate(string metricName, string methodName, double value, string unit);
    public delegate void BenchmarkMetricAddedDelegate(string metricName, string methodName, TimeSpan duration, IDictionary<string, string> properties);
}
