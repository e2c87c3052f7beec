using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using IxbeRex.Util;
using log4net;

namespace IxbeRex.Metrics
{
    /// <summary>
    /// The sensors that the programs share, each on a timer that records into the report every minute.
    /// </summary>
    public static class CommonsSensorFactory
    {
        private static readonly TimeSpan PERIOD = TimeSpan.FromSeconds(60);

        /// <param name="processPerformanceCounter">metric name to the name of the process's performance counter</param>
        public static List<IDisposable> Create(MetricsReport report, string processName,
            Dictionary<string, string> processPerformanceCounter)
        {
            List<IDisposable> timers = new List<IDisposable>();
            foreach (KeyValuePair<string, string> counter in processPerformanceCounter)
            {
                timers.Add(Start(Sensors.CreateProcessPerformanceCounter(report, processName, counter.Key, counter.Value)));
            }
            return timers;
        }

        public static Timer CreateUserCount(MetricsReport report, Optional<string> organizationName)
        {
            return Start(Sensors.CreateUserCount(report, organizationName));
        }

        public static Timer RecordMetric(MetricsReport report, string metricName)
        {
            return Start(Sensors.RecordMetric(report, metricName));
        }

        private static Timer Start(TimerCallback sensor)
        {
            return new Timer(sensor, null, TimeSpan.Zero, PERIOD);
        }
    }

    /// <summary>
    /// Names the files that a <see cref="DiskUsageSensor"/> counts under one metric.
    /// </summary>
    public class PathMatcher
    {
        public readonly string Name;
        private readonly Func<string, bool> matches;

        public PathMatcher(string name, Func<string, bool> matches)
        {
            Name = name;
            this.matches = matches;
        }

        public bool Matches(string path)
        {
            return matches(path);
        }
    }

    /// <summary>
    /// Records the bytes on disk of the files under a folder that each path matcher matches.
    /// </summary>
    public class DiskUsageSensor
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DiskUsageSensor));

        private readonly MetricsReport report;
        private readonly string path;
        private readonly PathMatcher[] matchers;

        public DiskUsageSensor(MetricsReport report, string path, params PathMatcher[] matchers)
        {
            this.report = report;
            this.path = path;
            this.matchers = matchers;
        }

        public void Record()
        {
            long[] bytes = new long[matchers.Length];
            foreach (string file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                for (int i = 0; i < matchers.Length; i++)
                {
                    if (matchers[i].Matches(file))
                    {
                        bytes[i] += Functions.RunSafely(() => new FileInfo(file).Length, false).ValueOrDefault(0L);
                    }
                }
            }
            for (int i = 0; i < matchers.Length; i++)
            {
                LOG.Debug("Disk usage of " + matchers[i].Name + ": " + bytes[i] + " bytes");
                report.AddPriorityCount("DiskUsage-" + matchers[i].Name, bytes[i]);
            }
        }
    }
}
