/*
 * Builds the on/off status of every feature from a JSON map of feature name to FeatureConfig rule.
 * The JSON comes from the remote URL if that works, else from a local cache file, else from an
 * embedded default resource. A successful download also overwrites the cache file, so a later
 * offline start reuses it. FetchFeatures gets the JSON from GetConfigJson and, if parsing fails,
 * parses the embedded default instead. ConvertFromFeatureMap then drops unknown names and
 * evaluates each rule against this client's build type, version, region and site through
 * IsFeatureEnabled.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using RenvaLia.Util;
using AlbeRix.Properties;
using IxbeRex;
using IxbeRex.Metrics;
using IxbeRex.Util;
using log4net;
using Newtonsoft.Json;

namespace AlbeRix.FeatureManager.FeatureFetcher {
    public class HttpFeatureFetcher : IFeatureFetcher, IDisposable {
        /// <summary>
        /// Logger
        /// </summary>
        private static readonly ILog LOG = LogManager.GetLogger(typeof(HttpFeatureFetcher));
        private readonly string cacheFilePath;
        private readonly string configUrl;
        private readonly MetricsReporter metricsReporter;
        private readonly BuildType buildType;
        private readonly string siteId;
        private readonly Version version;
        private readonly string region;
        private readonly IAvailabilityTracker networkAvailabilityTracker;
        /// <summary>
        /// Created per fetcher and released in Dispose.
        /// </summary>
        private readonly WebClient webClient;

        public HttpFeatureFetcher(BuildType buildType, Version version, string region, string site, IAvailabilityTracker networkAvailabilityTracker, string cacheFilePath, string configUrl, MetricsReporter metricsReporter) {
            this.buildType = buildType;
            this.region = region;
            this.version = version;
            this.siteId = site;
            this.cacheFilePath = cacheFilePath;
            this.networkAvailabilityTracker = networkAvailabilityTracker;
            this.configUrl = configUrl;
            this.metricsReporter = metricsReporter;
            this.webClient = new WebClient();
        }

        /// <summary>
        /// Only the first parse is guarded. An exception from parsing the embedded default
        /// propagates to the caller.
        /// </summary>
        public Dictionary<FeatureName, bool> FetchFeatures() {
            MetricsReport report = metricsReporter.CreateReport("S3UpdateFeatures");
            string configJson = GetConfigJson();

            Dictionary<string, FeatureConfig> featureMap;

            try {
                featureMap = JsonConvert.DeserializeObject<Dictionary<string, FeatureConfig>>(configJson);
            } catch (Exception ex) {
                LOG.Error("Remote config file in S3 cannot be parsed correctly.", ex);
                report.AddCount("remote.config.parse.error." + ex.GetType().FullName, 1);
                // A parse error in either the remote or the cached JSON falls back to the bundled
                // default, not to the other source.
                configJson = GetDefaultConfig();
                featureMap = JsonConvert.DeserializeObject<Dictionary<string, FeatureConfig>>(configJson);
            }

            return ConvertFromFeatureMap(featureMap, report);
        }

        /// <summary>
        /// Names that Enum.TryParse cannot map to FeatureName are logged and counted under their
        /// raw name, and are left out of the result.
        /// </summary>
        private Dictionary<FeatureName, bool> ConvertFromFeatureMap(Dictionary<string, FeatureConfig> featureMap,
            MetricsReport report) {
            Dictionary<FeatureName, bool> converted = new Dictionary<FeatureName, bool>();
            foreach (var featureName in featureMap.Keys) {
                FeatureName name;
                if (Enum.TryParse(featureName, out name)) {
                    converted.Add(name, IsFeatureEnabled(featureMap[featureName]));
                } else {
                    LOG.Error($"Feature '{featureName}' doesn't exist. Probably it's misspelled.");
                    report.AddCount(featureName, 1);
                }
                
            }
            return converted;
        }

        /// <summary>
        /// Tries the sources in order: remote, then cache, then default. A remote exception is only
        /// logged, so control always continues to the cache step. The content is written to the
        /// cache before it is returned.
        /// </summary>
        public string GetConfigJson() {
            MetricsReport report = metricsReporter.CreateReport("GetConfigJson");

            Optional<string> configRawContent = Optional.empty<string>();
            try {
                configRawContent = report.Instrument("remote", () => GetRemoteConfig());
            } catch (Exception e) {
                LOG.Warn("The remote feature configuration file is not available.", e);
            }

            if (configRawContent.HasValue) {
                Files.SafeWriteTextToFile(this.cacheFilePath, configRawContent.Value);

                return configRawContent.Value;
            }

            configRawContent = GetConfigFromCache();
            if (!configRawContent.HasValue) {
                return GetDefaultConfig();
            }
            return configRawContent.Value;
        }

        public string GetDefaultConfig() {
            return Encoding.UTF8.GetString(Resources.FeatureConfig);
        }

        /// <summary>
        /// On a download error the exception is rethrown only if the tracker reports the network as
        /// available, and the caller logs it as a warning. When the network is down, an empty
        /// Optional is returned without a log entry.
        /// </summary>
        public Optional<string> GetRemoteConfig() {
            try {
                string response = this.webClient.DownloadString(this.configUrl);
                return Optional.of(response);
            } catch (Exception) {
                if (this.networkAvailabilityTracker.IsAvailable()) {
                    throw;
                }
                else {
                    return Optional.empty<string>();
                }
            }
        }

        public Optional<string> GetConfigFromCache() {
            return Files.ReadFile(cacheFilePath);
        }

        /// <summary>
        /// Same evaluation as ConvertFromFeatureMap, but keyed by the raw string, with no check
        /// against FeatureName.
        /// </summary>
        private Dictionary<string, bool> ConvertFeatures(Dictionary<string, FeatureConfig> updatedMap) {
            Dictionary<string, bool> featureStatus = new Dictionary<string, bool>();
            foreach (var feature in updatedMap.Keys) {
                FeatureConfig config = updatedMap[feature];
                bool status = IsFeatureEnabled(config);
                featureStatus.Add(feature, status);
            }

            return featureStatus;
        }

        /// <summary>
        /// A rule enables the feature only if all four fields are present and every test passes.
        /// The client build type must not rank above the configured one. The client version must be
        /// at least the configured one. Region and site must each match an entry or "*".
        /// Unparseable build type or version text also yields false.
        /// </summary>
        public bool IsFeatureEnabled(FeatureConfig config) {
            if (config.BuildType == null || config.Version == null 
                || config.Region == null || config.SiteId == null) {
                return false;
            }

            BuildType build;
            try {
                build = (BuildType)Enum.Parse(typeof(BuildType), config.BuildType);
                // Enum values compare by their underlying numbers, so a client whose BuildType
                // sorts later than the configured value is excluded.
                if (this.buildType > build) {
                    return false;
                }
            } catch (Exception) {
                LOG.Warn("BuildType format is not valid in config json file.");
                return false;
            }

            Version ver;
            try {
                ver = new Version(config.Version);
                // Example: config "2.1" against client 2.0.5 gives 2.0.5 < 2.1, so the result is
                // false. Against client 2.1.0 the check passes.
                if (this.version < ver) {
                    return false;
                }
            } catch (Exception) {
                LOG.Warn("Version format is not valid in config json file.");
                return false;
            }

            bool regionMatch = false;
            // An empty list matches nothing, so the feature stays off.
            foreach (var reg in config.Region) {
                if ("*".Equals(reg) || this.region.Equals(reg)) {
                    regionMatch = true;
                }
            }
            if (!regionMatch) {
                return false;
            }

            bool siteMatch = false;
            foreach (var site in config.SiteId) {
                if ("*".Equals(site) || this.siteId.Equals(site)) {
                    siteMatch = true;
                }
            }

            return siteMatch;
        }

        public void Dispose() {
            this.webClient.Dispose();
        }
    }
}
