/*
 * Keeps one Feature object per feature name and brings their flags in line with what the fetchers
 * report. Initialize and a recurring timer both run UpdateFeatures under one lock. It merges every
 * fetcher's map, creates missing Feature objects, flips flags that differ and turns off known
 * features absent from the merged map, and each flip raises that Feature's event on the updating
 * thread. IsFeatureEnabled reads the shared map without the lock, and SubscribeEvents can create
 * entries before any fetch so that handlers see later changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

using RenvaLia.StatusMonitor;

using IxbeRex.Util;
using IxbeRex.Metrics;

using log4net;

using RenvaLia.FeatureManager.FeatureFetcher;

namespace RenvaLia.FeatureManager
{
    public class FeatureManager : IFeatureManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(FeatureManager));

        /// <summary>
        /// Entries are added but never removed here, so a Feature object and its handlers survive a
        /// feature dropping out of the config.
        /// </summary>
        private readonly ConcurrentDictionary<FeatureName, Feature> featureMap = new ConcurrentDictionary<FeatureName, Feature>();
        private readonly MetricsReporter metricsReporter;
        private readonly Timer timer;
        private readonly IFeatureFetcher[] featureFetchers;

        /// <summary>
        /// Serializes Initialize with timer ticks, including ticks that overlap, so two updates
        /// cannot interleave their flag changes.
        /// </summary>
        private Object updateLock = new Object();

        public FeatureManager(TimeSpan featureCheckInterval, MetricsReporter metricsReporter, params IFeatureFetcher[] featureFetchers)
        {
            this.metricsReporter = metricsReporter;
            LOG.Info($"FeatureManager: creating feature manager with check interval minutes of {featureCheckInterval.Minutes}");
            // The first tick comes one interval after construction and then repeats at that
            // interval.
            timer = new Timer(this.OnTimeEvent, null, featureCheckInterval, featureCheckInterval);
            this.featureFetchers = featureFetchers;
        }

        public void Initialize()
        {
            lock(updateLock)
            {
                UpdateFeatures();
            }
        }

        public bool IsFeatureEnabled(FeatureName featureName)
        {
            // An unknown name reads as off and adds a missing-feature metric on every such call. A
            // name created only by SubscribeEvents counts as known and reads its default false.
            if(featureMap.ContainsKey(featureName))
            {
                return featureMap[featureName].IsEnabled;
            }

            metricsReporter.CreateReport(nameof(IsFeatureEnabled))
                .AddCount($"remote.feature.missing:{featureName}", 1);

            return false;
        }

        public void UpdateFeatures()
        {
            
            // All fetchers run before any flag is touched, so an exception from any one of them
            // ends this update with no flags changed.
            IDictionary<FeatureName, bool> newFeatureMap = Collections.Merge(
                featureFetchers.Select(fetcher => fetcher.FetchFeatures()).ToArray());

            
            MetricsReport report = metricsReporter.CreateReport(nameof(UpdateFeatures));
            foreach(FeatureName key in newFeatureMap.Keys)
            {
                if(!featureMap.ContainsKey(key))
                {
                    LOG.Info($"New feature config found: {key}");
                    // A new Feature starts off without raising an event, so only a true fetched
                    // state triggers the enable event below.
                    featureMap.TryAdd(key, new Feature());
                }

                Feature feature = featureMap[key];
                bool newState = newFeatureMap[key];
               
                // XOR is true only when the stored and fetched states differ, so unchanged flags
                // raise no event and add no metric.
                if(feature.IsEnabled ^ newState)
                {
                    LOG.Info($"Feature {key}'s status change from {feature.IsEnabled} to {newState}");
                    if(newState)
                    {
                        report.AddCount($"{key}.enabled", 1);
                    }
                    else
                    {
                        report.AddCount($"{key}.disabled", 1);
                    }

                    feature.IsEnabled = newState;
                }

            }
                  
            //the remote s3 config file could be delete occasionally
            //we need to disable the client's feature accordingly
            foreach (FeatureName key in featureMap.Keys)
            {
                // Every known feature missing from the merged map is switched off, including
                // entries created only by SubscribeEvents. Features that are already off are left
                // alone.
                if (!newFeatureMap.ContainsKey(key))
                {
                    if (featureMap[key].IsEnabled)
                    {
                        LOG.Info($"Feature {key}'s status change from true to false");
                        report.AddCount($"{key}.disabled", 1);
                        featureMap[key].IsEnabled = false;

                    }                   
                }
            }
        }

        private void OnTimeEvent(Object state)
        {
            lock(updateLock)
            {
                UpdateFeatures();
            }
        }


        /// <summary>
        /// Handlers attach to the Feature for that name, which is created disabled if absent. They
        /// fire on later changes only, not for the current state.
        /// </summary>
        public void SubscribeEvents(FeatureName featureName, EnableFeatureEventHandler enableFeatureEventHandler, DisableFeatureEventHandler disableFeatureEventHandler)
        {
            if (!featureMap.ContainsKey(featureName))
            {
                featureMap.TryAdd(featureName, new Feature());
            }

            Feature feature = featureMap[featureName];
            feature.EnableFeatureEvent += enableFeatureEventHandler;
            feature.DisableFeatureEvent += disableFeatureEventHandler;
        }

        public void Dispose()
        {
            timer.Dispose();
            foreach(var fetcher in featureFetchers)
            {
                Functions.RunSafely(() => fetcher.Dispose());
            }
        }
    }
}
