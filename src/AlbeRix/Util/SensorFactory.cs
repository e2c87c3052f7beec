/*
 * Builds System.Threading timers that record process and application metrics into a shared
 * MetricsReport. Create sets up four process sensors, passing each through MetricsUtils.Instrument
 * and Functions.RunSafely. It returns timers only for sensors whose setup produced a value. The
 * other factories each return one timer, for user count, disk usage under the app data path, or
 * availability. Every timer fires at once, because its due time is zero, and then repeats: every
 * 60 seconds, except disk usage, which repeats hourly.
 */
using RenvaLia.Cache;
using RenvaLia.Util;
using AlbeRix.Metrics;
using IxbeRex;
using IxbeRex.Metrics;
using IxbeRex.User;
using IxbeRex.Util;
using System.Collections.Generic;
using System.Diagnostics;
using System;
using System.Threading;

namespace AlbeRix.Util
{
    public class SensorFactory
    {
        private static readonly TimeSpan DEFAULT_PERIOD = TimeSpan.FromSeconds(60);

        public static List<IDisposable> Create(MetricsReport processReport)
        {
            // The current process is read once, and its name is reused by every sensor below.
            var process = System.Diagnostics.Process.GetCurrentProcess();

            processReport.Properties["ProcessorCount"] = System.Environment.ProcessorCount.ToString();

            // Each entry is a deferred factory keyed by a sensor name. Its sensor callback is
            // built only when the lambda is invoked, which here is left to
            // MetricsUtils.Instrument, and every entry pairs the callback with the 60-second
            // period.
            var timerCallbackFuncs = new Dictionary<String, Func<Tuple<TimeSpan, TimerCallback>>>
            {
                { "sensor.WorkingSetPrivate", () =>  Tuple.Create(DEFAULT_PERIOD, Sensors.CreateWorkingSetPrivate(processReport, process.ProcessName)) },
                { "sensor.WorkingSet", () =>  Tuple.Create(DEFAULT_PERIOD, Sensors.CreateWorkingSet(processReport, process.ProcessName)) },
                { "sensor.Handles", () =>  Tuple.Create(DEFAULT_PERIOD, Sensors.CreateHandle(processReport, process.ProcessName)) },
                { "sensor.CpuUsage", () => Tuple.Create(DEFAULT_PERIOD, Sensors.CreateCpuUsage(processReport, process.ProcessName)) },
            };

            List<IDisposable> timers = new List<IDisposable>();
            foreach (var timerCallbackFunc in timerCallbackFuncs)
            {
                // A sensor whose setup yields no value is skipped, so the returned list can hold
                // anywhere from zero to four timers.
                Optional<Tuple<TimeSpan, TimerCallback>> timerCallbackOption = Functions.RunSafely(() => MetricsUtils.Instrument(processReport, timerCallbackFunc.Key, timerCallbackFunc.Value));
                if (timerCallbackOption.HasValue)
                {
                    Tuple<TimeSpan, TimerCallback> timerCallback = timerCallbackOption.Value;
                    // Item2 is the callback and Item1 the repeat period. The callback gets a null
                    // state, and the zero due time takes the first sample immediately.
                    timers.Add(new Timer(timerCallback.Item2, null, TimeSpan.Zero, timerCallback.Item1));
                }
            }
            // Disposing these timers stops their callbacks.
            return timers;
        }

        public static Timer CreateUserCount(MetricsReport processReport, UserInfo userInfo)
        {
            // Samples the user count for the organization name in userInfo, starting at once and
            // repeating every 60 seconds.
            return new Timer(Sensors.CreateUserCount(processReport, userInfo.OrganizationName), null, TimeSpan.Zero, DEFAULT_PERIOD);
        }

        public static Timer CreateDiskUsage(MetricsReport processReport, bool? longPathSupported, ICacheManager cacheManager, IMetadataManager metadataManager)
        {
            // The report covers all data, logs, and two cache matchers that differ only in
            // resource state: ModifiedCached is labelled LocalOnly, and RemoteCached is labelled
            // Cache.
            PathMatcher[] matchers =
            {
                PathMatchers.ALL,
                PathMatchers.LOGS,
                PathMatchers.CreateCacheMatcher("LocalOnly", longPathSupported, cacheManager, metadataManager, RenvaLia.Cache.Model.ResourceState.ModifiedCached),
                PathMatchers.CreateCacheMatcher("Cache", longPathSupported, cacheManager, metadataManager, RenvaLia.Cache.Model.ResourceState.RemoteCached)
            };

            // Disk usage is sampled at once and then every hour.
            return new Timer(createDiskUsage(processReport, Constants.APP_DATA_PATH, matchers), null, TimeSpan.Zero, TimeSpan.FromHours(1));
        }

        private static TimerCallback createDiskUsage(MetricsReport report, string path, params PathMatcher[] matchers)
        {
            // One sensor instance is built here and reused by every tick.
            var sensor = new DiskUsageSensor(report, path, matchers);
            // Each tick ignores the timer state and runs Record through Functions.Dedupe, keyed by
            // the scanned path.
            return state => Functions.Dedupe(path, () => sensor.Record());
        }

        public static Timer CreateAvailability(MetricsReport processReport, IAvailabilityTracker availabilityTracker)
        {
            // The availability callback is built by AvailabilitySensor.Create and runs at once,
            // then every 60 seconds.
            return new Timer(AvailabilitySensor.Create(processReport, availabilityTracker), null, TimeSpan.Zero, DEFAULT_PERIOD);
        }
    }
}
