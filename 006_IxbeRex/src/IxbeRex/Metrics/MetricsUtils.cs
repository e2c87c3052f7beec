using System;
using System.Diagnostics;
using IxbeRex.Util;
using log4net;

namespace IxbeRex.Metrics
{
    public static class MetricsUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MetricsUtils));

        /// <summary>
        /// Runs the function and records its duration under the name, and its success or failure.
        /// </summary>
        public static T Instrument<T>(this MetricsReport report, string name, Func<T> func, bool logOnFailure = true)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                T result = func();
                report.AddSuccess(name);
                return result;
            }
            catch (Exception e)
            {
                if (logOnFailure)
                {
                    LOG.Warn($"{report.MethodName}.{name} failed", e);
                }
                report.AddFailure(name + ".Failure", e);
                throw;
            }
            finally
            {
                report.AddDuration(name, stopwatch.Elapsed);
            }
        }

        public static void Instrument(this MetricsReport report, string name, Action action, bool logOnFailure = true)
        {
            Instrument(report, name, action.ToFunc(), logOnFailure);
        }

        /// <summary>
        /// Instruments a local call: the metric name is "local".
        /// </summary>
        public static T Instrument<T>(this MetricsReport report, Func<T> local)
        {
            return Instrument(report, Constants.METRICS_LOCAL_PREFIX, local);
        }

        public static void Instrument(this MetricsReport report, Action local)
        {
            Instrument(report, Constants.METRICS_LOCAL_PREFIX, local);
        }

        /// <summary>
        /// Instruments a call that takes a request.
        /// </summary>
        public static RESP Instrument<REQ, RESP>(this MetricsReport report, string name, REQ request, Func<REQ, RESP> call)
        {
            return Instrument(report, name, () => call(request));
        }
    }
}
