/*
 * Profiler contract that opens measurements tagged with up to ten named parameters, logs messages
 * and times lock waits. It reports each of these through assignable delegate slots rather than
 * events. Every measurement is passed along with a parent measurement, so nested measurements
 * reach handlers together with the measurement that encloses them. Callers bracket lock
 * acquisition with BeforeLock and AfterLock, and LockThresholdNanoseconds holds a configurable
 * limit in nanoseconds.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace EvmeLor
{
    /// <summary>
    /// One delegate shape serves the started, completed and lock notifications.
    /// </summary>
    public delegate void MeasurementDelegate(ProfilerMeasurement measurement, ProfilerMeasurement parentMeasurement);
    /// <summary>
    /// Parameter order is the same as IBenchmarkReport.AddLog, so that method converts directly to
    /// this delegate.
    /// </summary>
    public delegate void LogDelegate(string message,
                                     DateTime? timestamp,
                                     Exception ex,
                                     TraceLevel severity,
                                     string methodName,
                                     string sourceFilePath,
                                     int sourceLineNumber);

    public interface IPerformanceProfiler
    {
        /// <summary>
        /// These are delegate-typed properties, not events, so assigning one replaces the whole
        /// handler and outside code can also invoke or clear it.
        /// </summary>
        MeasurementDelegate MeasurementStarted { get; set; }
        MeasurementDelegate MeasurementCompleted { get; set; }
        LogDelegate LogAdded { get; set; }
        MeasurementDelegate LockAdded { get; set; }

        /// <summary>
        /// The value is in nanoseconds, so 1 millisecond corresponds to 1,000,000.
        /// </summary>
        long LockThresholdNanoseconds { get; set; }
        bool Enabled { get; set; }

        /// <summary>
        /// Parameters come in name/value pairs, so a call names only the pairs it needs, e.g.
        /// Measure("path", p, metricName: "Open") leaves pairs two to ten null. The compiler
        /// supplies file, member and line when those arguments are omitted, and the returned
        /// ProfilerMeasurement is what the caller holds.
        /// </summary>
        ProfilerMeasurement Measure(string param1Name = null,
                                    object param1Value = null,
                                    string param2Name = null, 
                                    object param2Value = null,
                                    string param3Name = null,
                                    object param3Value = null,
                                    string param4Name = null,
                                    object param4Value = null,
                                    string param5Name = null, 
                                    object param5Value = null, 
                                    string param6Name = null,
                                    object param6Value = null,
                                    string param7Name = null,
                                    object param7Value = null,
                                    string param8Name = null,
                                    object param8Value = null,
                                    string param9Name = null, 
                                    object param9Value = null, 
                                    string param10Name = null,
                                    object param10Value = null,
                                    string metricName = null, 
                                    string message = null, 
                                    [CallerFilePath] string callerFilePath = "",
                                    [CallerMemberName] string methodName = "",
                                    [CallerLineNumber] int lineNumber = 0);

        /// <summary>
        /// Takes the same ten name/value pairs as Measure, but no metric name, message or caller
        /// info.
        /// </summary>
        void UpdateParameters(string param1Name = null, 
                              object param1Value = null, 
                              string param2Name = null, 
                              object param2Value = null, 
                              string param3Name = null, 
                              object param3Value = null, 
                              string param4Name = null, 
                              object param4Value = null, 
                              string param5Name = null, 
                              object param5Value = null,
                              string param6Name = null,
                              object param6Value = null,
                              string param7Name = null,
                              object param7Value = null,
                              string param8Name = null,
                              object param8Value = null,
                              string param9Name = null,
                              object param9Value = null,
                              string param10Name = null,
                              object param10Value = null);

        /// <summary>
        /// Caller-info defaults here are empty strings and zero, unlike the nulls in
        /// IBenchmarkReport.AddLog, and there is no timestamp parameter.
        /// </summary>
        void Log(string message,
                 Exception ex = null,
                 TraceLevel severity = TraceLevel.Info,
                 [CallerMemberName] string methodName = "",
                 [CallerFilePath] string callerFilePath = "",
                 [CallerLineNumber] int callerLineNumber = 0);

        /// <summary>
        /// Only AfterLock captures caller info, so the recorded call site is the one that calls
        /// AfterLock.
        /// </summary>
        void BeforeLock();

        void AfterLock([CallerMemberName] string methodName = "",
                       [CallerFilePath] string callerFilePath = "",
                       [CallerLineNumber] int lineNumber = 0);
    }
}
