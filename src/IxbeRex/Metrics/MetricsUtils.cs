using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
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

        /// <summary>
        /// The target behind its interface, each call instrumented in a report named after the interface: the metric
        /// name is the method's.
        /// </summary>
        public static T Instrumented<T>(T target, IMetricsReporter metricsReporter) where T : class
        {
            return (T)new InstrumentingProxy(typeof(T), target, metricsReporter).GetTransparentProxy();
        }

        private class InstrumentingProxy : RealProxy
        {
            private readonly object target;
            private readonly IMetricsReporter metricsReporter;
            private readonly string reportName;

            public InstrumentingProxy(Type interfaceType, object target, IMetricsReporter metricsReporter) : base(interfaceType)
            {
                this.target = target;
                this.metricsReporter = metricsReporter;
                reportName = interfaceType.Name;
            }

            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                try
                {
                    object result = metricsReporter.CreateReport(reportName).Instrument(call.MethodName,
                        () => call.MethodBase.Invoke(target, call.Args));
                    return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
                }
                catch (TargetInvocationException e)
                {
                    return new ReturnMessage(e.InnerException, call);
                }
            }
        }
    }
}
