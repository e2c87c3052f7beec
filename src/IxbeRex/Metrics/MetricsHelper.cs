using System;
using System.Collections.Generic;
using System.Threading;
using IxbeRex.SystemProperties;
using IxbeRex.User;
using IxbeRex.Util;

namespace IxbeRex.Metrics
{
    /// <summary>
    /// Creates the metrics reporter of a program and tags its metrics with the signed-in user.
    /// </summary>
    public static class MetricsHelper
    {
        private const string ORGANIZATION_PROPERTY = "organization";
        private const string USER_PROPERTY = "user";

        /// <summary>
        /// A reporter that sends its metrics to the metrics service (nowhere for a dev build) every
        /// <paramref name="reportingPeriod"/>, once the timers of <paramref name="metricsTimersFactory"/> run.
        /// </summary>
        public static IMetricsReporter CreateMetricsReporter(string serviceName, string version, string osVersion,
            SystemType systemType, string dotNetVersion, TimeSpan reportingPeriod, bool isDev,
            out Func<IList<Timer>> metricsTimersFactory)
        {
            IRecorder recorder = isDev ? (IRecorder)new NullRecorder() : new MWSRecorder(Environment.MachineName);
            CompoundMetricsReporter reporter = new CompoundMetricsReporter(
                new MetricsReporter(serviceName, version, osVersion, dotNetVersion, systemType, recorder),
                new MetricsReporter(serviceName, version, osVersion, dotNetVersion, systemType, recorder,
                    new MetricsCircularBuffer(MetricsReporter.MAXIMUM_PENDING_ENTRIES)));
            metricsTimersFactory = () => new List<Timer>
            {
                new Timer(state => Functions.RunSafely(reporter.Report), null, reportingPeriod, reportingPeriod)
            };
            return reporter;
        }

        public static void UpdateMetricsReporter(UserInfo userInfo, IMetricsReporter metricsReporter)
        {
            metricsReporter.SetRegion(userInfo.Region);
            userInfo.OrganizationName.IfPresent(name => metricsReporter.AddUpdateProperty(ORGANIZATION_PROPERTY, name));
            metricsReporter.AddUpdateProperty(USER_PROPERTY, userInfo.Id);
        }

        public static void RemoveUserInfoFromMetricsReporter(IMetricsReporter metricsReporter)
        {
            metricsReporter.SetRegion(null);
            metricsReporter.RemoveProperty(ORGANIZATION_PROPERTY);
            metricsReporter.RemoveProperty(USER_PROPERTY);
        }
    }
}
