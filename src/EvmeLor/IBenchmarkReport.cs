/*
 * Collects one benchmark's results: start and completion callbacks, profiler measurements, named
 * metrics, log entries, lock durations and failures, and renders them as a summary string. The
 * measurement and lock callbacks have the same signature as MeasurementDelegate in
 * IPerformanceProfiler, so they can be assigned to that profiler's MeasurementStarted,
 * MeasurementCompleted and LockAdded slots.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Diagnostics;

namespace EvmeLor
{
    public interface IBenchmarkReport
    {
        string ReferenceMessage { get; set; }

        void OnBenchmarkStarted();

        void OnBenchmarkCompleted();

        void OnMeasurementStarted(ProfilerMeasurement measurement, ProfilerMeasurement parentMeasurement);

        void OnMeasurementCompleted(ProfilerMeasurement measurement, ProfilerMeasurement parentMeasurement);

        /// <summary>
        /// When methodName is omitted, the compiler fills it with the calling member's name.
        /// </summary>
        void AddMetric(string metricName,
                       TimeSpan duration,
                       string description = null,
                       IDictionary<string, string> properties = null,
                       [CallerMemberName] string methodName = null);

        /// <summary>
        /// Parameter order matches LogDelegate, so this method can be assigned to
        /// IPerformanceProfiler.LogAdded.
        /// </summary>
        void AddLog(string message,
                    DateTime? timestamp = default(DateTime?),
                    Exception ex = null,
                    TraceLevel severity = TraceLevel.Info,
                    [CallerMemberName] string methodName = null,
                    [CallerFilePath] string sourceFilePath = null,
                    [CallerLineNumber] int sourceLineNumber = 0);

        void AddLockDuration(ProfilerMeasurement measurement, ProfilerMeasurement parentMeasurement);

        void Fail(string message,
                  Exception ex = null,
                  [CallerMemberName] string methodName = null,
                  [CallerFilePath] string callerFilePath = null);

        string GetReportSummary(bool refresh = false);
    }
}
