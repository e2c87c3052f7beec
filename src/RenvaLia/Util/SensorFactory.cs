/*
 * Creates metric sensors, mostly as System.Threading.Timer instances that keep firing until they
 * are disposed, and passes the simple ones on to CommonsSensorFactory. CreateDiskUsage builds path
 * matchers for all files, logs, local-only and erroneously local-only cache entries and present
 * cache entries. It measures usage under Constants.APP_DATA_PATH at start and then every hour.
 * CreateAvailability samples the tracker at once and then every 60 seconds. Callers must keep the
 * returned timers referenced and dispose them to stop sampling.
 */
using IxbeRex.Metrics;
using IxbeRex.User;
using IxbeRex.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;
using IxbeRex;
using RenvaLia.Metrics;
using RenvaLia.Cache;
using RenvaLia.Cache.Model;

namespace RenvaLia.Util
{
    public class SensorFactory
    {

        public static List<IDisposable> Create(MetricsReport processReport, string processName,
            Dictionary<string, string> processPerformanceCounter)
        {
            return CommonsSensorFactory.Create(processReport, processName, processPerformanceCounter);
        }

        public static Timer CreateUserCount(MetricsReport processReport, UserInfo userInfo)
        {
            // Only the organization name from UserInfo is reported.
            return CommonsSensorFactory.CreateUserCount(processReport, userInfo.OrganizationName);
        }

        public static Timer CreateOsVersion(MetricsReport osReport, string osVersion)
        {
            // The version is recorded under a metric name with an OS- prefix, so 10.0 becomes
            // OS-10.0.
            return CommonsSensorFactory.RecordMetric(osReport, "OS-" + osVersion);
        }

        public static Timer CreateDotNetVersion(MetricsReport dotNetFrameworkVersionReport, String releaseKey)
        {
            return CommonsSensorFactory.RecordMetric(dotNetFrameworkVersionReport, releaseKey);
        }

        private static readonly ILog LOG = LogManager.GetLogger(typeof (SensorFactory));

        private static readonly TimeSpan DEFAULT_PERIOD = TimeSpan.FromSeconds(60);

        public static Timer CreateDiskUsage(MetricsReport processReport, bool? longPathSupported, IPathConverter pathConverter, IMetadataManager metadataManager, params PathMatcher[] additionalPathMatchers)
        {
            // Set up the common path matchers
            PathMatcher[] commonMatchers =
            {
                PathMatchers.ALL,
                PathMatchers.LOGS,
                PathMatchers.CreateCacheMatcher("LocalOnly", longPathSupported, pathConverter, metadataManager, ResourceState.LOCAL),
                PathMatchers.CreateCacheMatcher("ErroneouslyLocalOnly", longPathSupported, pathConverter, metadataManager, ResourceState.LOCAL,
                    path =>
                   {
                       // A LOCAL file counts as erroneous when it is neither hidden nor temporary.
                       // If its attributes cannot be read, Normal is assumed and the path alone
                       // decides.
                       var isErronouslyLocalOnly = !Files.IsHiddenOrTemporaryFile(Files.GetAttributes(path, true).ValueOrDefault(System.IO.FileAttributes.Normal), path);
                       if (isErronouslyLocalOnly)
                       {
                           LOG.Warn("Discovered erroneously local-only file: " + path);
                       }
                       return isErronouslyLocalOnly;
                   }),
                PathMatchers.CreateCacheMatcher("Cache", longPathSupported, pathConverter, metadataManager, ResourceState.PRESENT)
            };
            // Caller-supplied matchers are appended after the common ones, and TimeSpan.Zero runs
            // the first scan immediately.
            return new Timer(createDiskUsage(processReport, Constants.APP_DATA_PATH, commonMatchers.Concat(additionalPathMatchers).ToArray()),
                null, TimeSpan.Zero, TimeSpan.FromHours(1));
        }

        /// <summary>
        /// A single DiskUsageSensor is created here and captured by the callback, so every tick
        /// reuses it.
        /// </summary>
        private static TimerCallback createDiskUsage(MetricsReport report, String path, params PathMatcher[] matchers)
        {
            // Set up the sensor for the requested path and matchers  
            var sensor = new DiskUsageSensor(report, path, matchers);

            return
              state =>
              {
                  // de-dupe so the sensor with a given path doesn't try to run on multiple threads
                  // this has the side effect of disabling this sensor if somehow it becomes stuck  
                  Functions.Dedupe(path, () => sensor.Record());
              };
        }

        public static Timer CreateAvailability(MetricsReport processReport, IAvailabilityTracker availabilityTracker)
        {
            // DEFAULT_PERIOD sets the sampling interval to 60 seconds, starting immediately.
            return new Timer(AvailabilitySensor.Create(processReport, availabilityTracker),
                null, TimeSpan.Zero, DEFAULT_PERIOD);
        }
    }
}
