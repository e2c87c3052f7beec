/*
 * Static entry point for profiling calls, which forwards each call to the replaceable Default
 * implementation. The compiler fills in the caller's file, member and line at each call site, and
 * passing them on explicitly keeps the caller's location rather than this file's. Measure returns
 * a ProfilerMeasurement built from up to ten name/value pairs, an optional metric name and a
 * message. UpdateParameters and Log forward in the same way, while BeforeLock and AfterLock are
 * forwarded as a pair of calls, and only AfterLock carries caller information.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace EvmeLor
{
    public static class Profiler
    {
        /// <summary>
        /// Settable, so another IPerformanceProfiler can take over. Each static method reads it at
        /// call time, so a replacement affects all later calls.
        /// </summary>
        public static IPerformanceProfiler Default { get; set; } = new PeroformanceProfiler();

        /// <summary>
        /// Pairs are passed positionally in name/value order, and any pair left out stays null. An
        /// explicit value for one of the last three arguments replaces the one the compiler
        /// supplies.
        /// </summary>
        public static ProfilerMeasurement Measure(
            string param1Name = null,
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
            [CallerFilePath]
            string callerFilePath = "",
            [CallerMemberName]
            string methodName = "",
            [CallerLineNumber]
            int lineNumber = 0
        )
        {
            return Default.Measure(
                param1Name, param1Value, param2Name, param2Value, param3Name, param3Value, param4Name, param4Value, param5Name, param5Value,
                param6Name, param6Value, param7Name, param7Value, param8Name, param8Value, param9Name, param9Value, param10Name, param10Value,
                metricName, message,
                callerFilePath, methodName, lineNumber
            );
        }

        /// <summary>
        /// Takes the same ten name/value pairs as Measure but no caller information.
        /// </summary>
        public static void UpdateParameters(
            string param1Name = null, object param1Value = null,
            string param2Name = null, object param2Value = null,
            string param3Name = null, object param3Value = null,
            string param4Name = null, object param4Value = null,
            string param5Name = null, object param5Value = null,
            string param6Name = null, object param6Value = null,
            string param7Name = null, object param7Value = null,
            string param8Name = null, object param8Value = null,
            string param9Name = null, object param9Value = null,
            string param10Name = null, object param10Value = null
        )
        {
            Default.UpdateParameters(
                param1Name, param1Value,
                param2Name, param2Value,
                param3Name, param3Value,
                param4Name, param4Value,
                param5Name, param5Value, 
                param6Name, param6Value, 
                param7Name, param7Value, 
                param8Name, param8Value, 
                param9Name, param9Value, 
                param10Name,param10Value 
            );
        }

        public static void Log(
            string message,
            Exception ex = null,
            TraceLevel severity = TraceLevel.Info,
            [CallerMemberName]
            string methodName = "",
            [CallerFilePath]
            string callerFilePath = "",
            [CallerLineNumber]
            int callerLineNumber = 0)
        {
            Default.Log(message, ex, severity, methodName, callerFilePath, callerLineNumber);
        }

        /// <summary>
        /// Carries no caller information; the location of the pair comes from where AfterLock is
        /// written.
        /// </summary>
        public static void BeforeLock()
        {
            Default.BeforeLock();
        }

        /// <summary>
        /// The caller's member, file and line here become the location reported for the lock.
        /// </summary>
        public static void AfterLock(
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string callerFilePath = "",
            [CallerLineNumber] int lineNumber = 0)
        {
            Default.AfterLock(methodName, callerFilePath, lineNumber);
        }
    }
}
