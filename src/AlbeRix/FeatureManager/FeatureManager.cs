/*
 * Keeps one Feature object per FeatureName and refreshes their flags from an IFeatureFetcher. The
 * refresh runs once through Initialize and then on a Timer every check interval. UpdateFeatures
 * changes a Feature's flag only when the fetched value differs, which fires that Feature's events.
 * It also switches off features that are missing from the latest fetch. Initialize, the timer
 * callback and SubscribeEvents serialize on updateLock, while IsFeatureEnabled reads the map
 * without taking it.
 */
using System;
using System.Collections.Generic;

using IxbeRex.Metrics;

using log4net;

using AlbeRix.FeatureManager.FeatureFetcher;
using System.Threading;

namespace AlbeRix.FeatureManager {
    public class FeatureManager : IFeatureManager, IDisposable {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(FeatureManager));
        private readonly Dictionary<FeatureName, Feature> featureMap;
        private readonly MetricsReporter metricsReporter;
        private readonly Timer timer;
        private object updateLock;
        private readonly IFeatureFetcher s3FeatureFetcher;

        public FeatureManager(IFeatureFetcher s3FeatureUpdater, TimeSpan featureCheckInterval, MetricsReporter metricsReporter) {
            this.featureMap = new Dictionary<FeatureName, Feature>();
            this.updateLock = new object();
            this.s3FeatureFetcher = s3FeatureUpdater;
            this.metricsReporter = metricsReporter;

            LOG.Info("FeatureManager: creating feature manager with check interval minutes of " + featureCheckInterval.Minutes);
            // The first tick comes one interval after construction, so Initialize is what loads
            // features immediately. Ticks run on thread-pool threads, which is why OnTimeEvent
            // takes the lock.
            this.timer = new Timer(this.OnTimeEvent, null, featureCheckInterval, featureCheckInterval);
        }

        public void Initialize() {
            lock (this.updateLock) {
                this.UpdateFeatures();
            }
        }

        /// <summary>
        /// A name with no Feature object yet counts as disabled and is recorded in a
        /// "remote.feature.missing" metric.
        /// </summary>
        public bool IsFeatureEnabled(FeatureName featureName) {
            if (this.featureMap.ContainsKey(featureName)) {
                return this.featureMap[featureName].IsEnabled;
            } else {
                MetricsReport report = metricsReporter.CreateReport("IsFeatureEnabled");
                report.AddCount("remote.feature.missing:" + featureName, 1);
                return false;
            }
        }

        /// <summary>
        /// Takes no lock itself. The in-class callers take updateLock around it.
        /// </summary>
        public void UpdateFeatures() {
            Dictionary<FeatureName, bool> updatedMap = s3FeatureFetcher.FetchFeatures();
            MetricsReport report = metricsReporter.CreateReport("UpdateFeatures");

            foreach (var featureName in updatedMap.Keys) {
                if (!this.featureMap.ContainsKey(featureName)) {
                    LOG.Info("New feature config found: " + featureName);
                    this.featureMap.Add(featureName, new Feature());
                }

                Feature feature = this.featureMap[featureName];
                bool status = updatedMap[featureName];
                // The XOR is true only when the stored and fetched values differ. Example: stored
                // false and fetched true logs the change, counts ".enabled" and fires
                // EnableFeatureEvent. Equal values leave the Feature untouched, so no event fires.
                if (feature.IsEnabled ^ status) {
                    LOG.Info(string.Format("Feature {0}'s status change from {1} to {2}", featureName, feature.IsEnabled, status));
                    if (status) {
                        report.AddCount(featureName.ToString() + ".enabled", 1);
                    } else {
                        report.AddCount(featureName.ToString() + ".disabled", 1);
                    }
                    feature.IsEnabled = status;
                }
            }

            // Features known here but absent from the fetch are turned off, including ones added
            // by SubscribeEvents. Example: subscribed to X, and the config drops X, so X is
            // disabled if it was on. Only a Feature's property changes, not the dictionary, so
            // enumerating Keys stays valid.
            foreach (var featureName in this.featureMap.Keys) {
                if (!updatedMap.ContainsKey(featureName) && this.featureMap[featureName].IsEnabled) {
                    LOG.Info(string.Format("Feature {0}'s status change from true to false", featureName));
                    report.AddCount(featureName.ToString() + ".disabled", 1);
                    this.featureMap[featureName].IsEnabled = false;
                }
            }
        }

        private void OnTimeEvent(object state) {
            lock (this.updateLock) {
                this.UpdateFeatures();
            }
        }

        /// <summary>
        /// Creates a disabled Feature if none exists yet. The handlers only see later changes,
        /// because the current state is not replayed to them.
        /// </summary>
        public void SubscribeEvents(FeatureName featureName, EnableFeatureEventHandler enableFeatureEventHandler,
            DisableFeatureEventHandler disableFeatureEventHandler) {

            lock (this.updateLock) {
                if (!this.featureMap.ContainsKey(featureName)) {
                    this.featureMap.Add(featureName, new Feature());
                }
                Feature feature = this.featureMap[featureName];

                feature.EnableFeatureEvent += enableFeatureEventHandler;
                feature.DisableFeatureEvent += disableFeatureEventHandler;
            }
        }

        /// <summary>
        /// Stops the timer before disposing the fetcher that its callback uses.
        /// </summary>
        public void Dispose() {
            this.timer.Dispose();
            this.s3FeatureFetcher.Dispose();
        }
    }
}
