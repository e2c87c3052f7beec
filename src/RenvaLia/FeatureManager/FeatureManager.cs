/*
 * Keeps one Feature object per feature name and refreshes their enabled flags from several
 * fetchers, once in Initialize and then on a timer. UpdateFeatures merges every fetcher's map with
 * Collections.Merge, adds entries for new names, changes only the flags that differ, counting each
 * change, and turns off any enabled feature that no fetcher reported. Initialize and the timer
 * callback both hold updateLock, so those refreshes never overlap; a direct UpdateFeatures call
 * takes no lock. Entries are never removed, so handlers attached through SubscribeEvents, even
 * before a feature is first reported, stay attached across refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IxbeRex.Metrics;
using IxbeRex.Util;
using RenvaLia.FeatureManager.FeatureFetcher;
using System.Collections.Concurrent;
using log4net;

namespace RenvaLia.FeatureManager
{
    public class FeatureManager : IFeatureManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(FeatureManager));
        /// <summary>
        /// Entries only grow; a feature that disappears from the config stays here with its flag
        /// set to false.
        /// </summary>
        private readonly ConcurrentDictionary<FeatureName, Feature> featureMap = new ConcurrentDictionary<FeatureName, Feature>();
        private readonly IMetricsReporter metricsReporter;
        private readonly Timer timer;

        private readonly IFeatureFetcher[] featureFetchers;
        private object updateLock = new object();

        public FeatureManager(TimeSpan featureCheckInterval, IMetricsReporter metricsReporter, params IFeatureFetcher[] featureFetchers)
        {
            this.metricsReporter = metricsReporter;
            // TimeSpan.Minutes is only the minutes part, so an interval of 90 minutes logs 30.
            LOG.Info("FeatureManager: creating feature manager with check interval minutes of " + featureCheckInterval.Minutes);
            // The first tick comes one full interval after construction and then repeats each
            // interval; the startup refresh is left to Initialize.
            timer = new Timer(OnTimeEvent, null, featureCheckInterval, featureCheckInterval);
            this.featureFetchers = featureFetchers;
        }

        public void Initialize()
        {
            lock (updateLock)
            {
                UpdateFeatures();
            }
        }

        public virtual bool IsFeatureEnabled(FeatureName featureName)
        {
            // A name not in the map reads as false and is counted under a metric named with that
            // feature.
            if (featureMap.ContainsKey(featureName))
            {
                return featureMap[featureName].IsEnabled;
            }
            else
            {
                metricsReporter.CreateReport("IsFeatureEnabled").AddCount("remote.feature.missing:" + featureName, 1);
                return false;
            }
        }

        public void UpdateFeatures()
        {
            // Every fetcher is queried on each refresh.
            var updatedMap = Collections.Merge(featureFetchers.Select(fetcher => fetcher.FetchFeatures()).ToArray());

            var report = metricsReporter.CreateReport("UpdateFeatures");

            foreach (FeatureName entryKey in updatedMap.Keys)
            {
                if (!featureMap.ContainsKey(entryKey))
                {
                    LOG.Info("New feature config found: " + entryKey);
                    // Added before the read below, which relies on the entry being present.
                    featureMap.TryAdd(entryKey, new Feature());
                }
                var feature = featureMap[entryKey];
                var newValue = updatedMap[entryKey];

                var oldValue = feature.IsEnabled;
                // Unchanged flags are left untouched, so only real transitions are logged and
                // counted.
                if (oldValue != newValue)
                {
                    LOG.Info(string.Format("Feature {0}'s status change from {1} to {2}", entryKey, oldValue, newValue));
                    if (newValue)
                    {
                        report.AddCount(entryKey + ".enabled", 1);
                    }
                    else
                    {
                        report.AddCount(entryKey + ".disabled", 1);
                    }
                    feature.IsEnabled = newValue;
                }
            }

            // Turn off missing features
            foreach (FeatureName entryKey in featureMap.Keys)
            {
                // A feature no fetcher reports, including a placeholder from SubscribeEvents, is
                // switched off if it is currently enabled.
                if (!updatedMap.ContainsKey(entryKey))
                {
                    if (featureMap[entryKey].IsEnabled)
                    {
                        // No feature config found from server side, turn it off
                        LOG.Info(string.Format("Feature {0}'s status change from true to false", entryKey));
                        report.AddCount(entryKey + ".disabled", 1);
                        featureMap[entryKey].IsEnabled = false;
                    }
                }
            }
        }

        private void OnTimeEvent(object state)
        {
            lock (updateLock)
            {
                UpdateFeatures();
            }
        }

        public void SubscribeEvents(FeatureName featureName, EnableFeatureEventHandler enableFeatureEventHandler, DisableFeatureEventHandler disableFeatureEventHandler)
        {
            // The feature entry is created if it is missing, so handlers can be attached before
            // its first refresh.
            var feature = GetFeature(featureName);
            feature.EnableFeatureEvent += enableFeatureEventHandler;
            feature.DisableFeatureEvent += disableFeatureEventHandler;
        }

        private Feature GetFeature(FeatureName featureName)
        {
            if (!featureMap.TryGetValue(featureName, out Feature feature))
            {
                var value = new Feature();
                featureMap.TryAdd(featureName, value);
                return value;
            }
            else
            {
                return feature;
            }
        }

        public void UnsubscribeEvents(FeatureName featureName, EnableFeatureEventHandler enableFeatureEventHandler, DisableFeatureEventHandler disableFeatureEventHandler)
        {
            // Like SubscribeEvents, this also creates a placeholder entry for an unknown name.
            var feature = GetFeature(featureName);
            feature.EnableFeatureEvent -= enableFeatureEventHandler;
            feature.DisableFeatureEvent -= disableFeatureEventHandler;
        }

        public void Dispose()
        {
            // The timer is disposed first so no further ticks start a refresh while the fetchers
            // are being disposed.
            timer.Dispose();
            foreach (var fetcher in featureFetchers)
            {
                // Each fetcher's Dispose goes through Functions.RunSafely.
                Functions.RunSafely(() => fetcher.Dispose(), true);
            }
        }
    }
}
