/*
 * Produces the feature on/off map from a JSON object that maps feature names to targeting rules.
 * GetConfigJson picks the text: first a remote download, which on success is also written to the
 * cache file, then the cache file, then the embedded default resource. FetchFeatures parses that
 * text and falls back to the default resource if parsing fails. ConvertFromFeatureMap then turns
 * each known key into a flag through IsFeatureEnabled, which checks build type, version, region
 * and site id against the values given at construction.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

using log4net;

using RenvaLia.Util;

using Newtonsoft.Json;

using IxbeRex;
using IxbeRex.Metrics;
using IxbeRex.Util;
using RenvaLia.Properties;
using System.Linq;

namespace RenvaLia.FeatureManager.FeatureFetcher
{
    /// <summary>
    /// One feature's targeting rule as read from the JSON. A field that is absent or null in the
    /// JSON stays null here, and IsFeatureEnabled then treats the whole feature as off.
    /// </summary>
    public class FeatureConfig
    {
        //load values from config json file in s3
        [JsonProperty("BuildType", NullValueHandling = NullValueHandling.Ignore)]
        public string BuildType { get; set; }
        [JsonProperty("Version", NullValueHandling = NullValueHandling.Ignore)]
        public string Version { get; set; }
        [JsonProperty("Region", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> Region { get; set; }
        [JsonProperty("SiteId", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> SiteId { get; set; }
    }

    public class HttpFeatureFetcher : IFeatureFetcher
    {
       
        private static readonly ILog LOG = LogManager.GetLogger(typeof(HttpFeatureFetcher));
        private readonly string cacheFilePath;
        private readonly string configUrl;
        private readonly MetricsReporter metricsReporter;
        private readonly BuildType buildType;
        private readonly Optional<string> siteId;
        private readonly Version version;
        private readonly string region;

        private readonly IAvailabilityTracker networkAvailabilityTracker;
        private readonly WebClient webClient;

        public HttpFeatureFetcher(BuildType buildType, Version version, string region, Optional<string> site, IAvailabilityTracker networkAvailabilityTracker, string cacheFilePath, string configUrl, MetricsReporter metricsReporter)
        {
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
        /// Parsing runs after GetConfigJson has already cached any non-blank download. A parse
        /// failure is counted under a metric named with the exception's full type name and replaced
        /// by the default resource, whose own parse is not guarded, so an error there reaches the
        /// caller.
        /// </summary>
        public IDictionary<FeatureName, bool> FetchFeatures()
        {
            MetricsReport report = metricsReporter.CreateReport("S3UpdateFeatures");

            String configJson = GetConfigJson();

            Dictionary<String, FeatureConfig> featureMap;
            try
            {
               featureMap = JsonConvert.DeserializeObject<Dictionary<String, FeatureConfig>>(configJson);
            }
            catch(Exception e)
            {
                LOG.Error("Remote config file in S3 cannot be parsed correctly.", e);
                report.AddCount("remote.config.parse.error." + e.GetType().FullName, 1);
                configJson = GetDefaultConfig();
                featureMap = JsonConvert.DeserializeObject<Dictionary<String, FeatureConfig>>(configJson);
            }

            return ConvertFromFeatureMap(featureMap, report);
        }

        /// <summary>
        /// Keys are matched to FeatureName with the case-sensitive Enum.TryParse. A key that does
        /// not match is logged and counted under the key itself as the metric name, and it
        /// contributes nothing. For example, keys "OfflineSearch" and "Offlinesearch" yield one
        /// entry and one metric count.
        /// </summary>
        internal Dictionary<FeatureName, bool> ConvertFromFeatureMap(Dictionary<string, FeatureConfig> featureMap, MetricsReport report)
        {
            var fetchedFeatures = new Dictionary<FeatureName, bool>();
            foreach(var key in featureMap.Keys)
            {
                var value = featureMap[key];
                FeatureName featureName;
                if (Enum.TryParse<FeatureName>(key, out featureName))
                {
                    fetchedFeatures.Add(featureName, this.IsFeatureEnabled(value));
                }
                else
                {
                    LOG.Error($"Feature '{key}' doesn't exist. Probably it's misspelled.");
                    report.AddCount(key, 1);
                }
            }
            return fetchedFeatures;
        }

        /// <summary>
        /// The remote attempt runs inside report.Instrument under the name "remote", and any
        /// exception it lets through is logged as a warning and treated like an empty result. An
        /// empty or whitespace-only result is neither cached nor returned, so the cache file keeps
        /// the last non-blank download.
        /// </summary>
        public string GetConfigJson()
        {
            MetricsReport report = metricsReporter.CreateReport("GetConfigJson");

            Optional<string> featureJson = Optional.empty<string>();
            try
            {
                featureJson = report.Instrument("remote", this.GetRemoteConfig);
            }
            catch (Exception e)
            {
                LOG.Warn("The remote feature configuration file is not available.", e);
            }

            if (featureJson.HasValue && !String.IsNullOrWhiteSpace(featureJson.Value))
            {
                //write downloaded content to the cache file on disk
                Files.SafeWriteTextToFile(this.cacheFilePath, featureJson.Value);
                return featureJson.Value;
            }

            featureJson = this.GetConfigFromCache();
            if(!featureJson.HasValue || String.IsNullOrWhiteSpace(featureJson.Value))
            {
                return this.GetDefaultConfig();
            }

            return featureJson.Value;
        }

        public string GetDefaultConfig()
        {
            return Encoding.UTF8.GetString(Resources.FeatureConfig);
        }

        /// <summary>
        /// A download failure is swallowed and an empty result returned only while the availability
        /// tracker reports the network unavailable. With the network available, the exception is
        /// rethrown so that GetConfigJson logs it as a warning.
        /// </summary>
        public Optional<string> GetRemoteConfig()
        {
            try
            {
                return Optional.of(webClient.DownloadString(this.configUrl));
            }
            catch(Exception )
            {
                if(networkAvailabilityTracker.IsAvailable())
                {
                    throw;
                }
            }

            return Optional.empty<string>();
        }

        public Optional<string> GetConfigFromCache()
        {
            return Files.ReadFile(cacheFilePath);
        }

        private Dictionary<string, bool> ConvertFeatures(Dictionary<string, FeatureConfig> updatedMap)
        {
            Dictionary<string, bool> newMap = new Dictionary<string, bool>();
            foreach (var key in updatedMap.Keys)
            {
                FeatureConfig value = updatedMap[key];
                bool newFlag = this.IsFeatureEnabled(value);
                newMap.Add(key, newFlag);
            }
            return newMap;
        }

        /// <summary>
        /// A feature is on only if every field is present, the build type and version checks pass,
        /// and both the region list and the site id list contain a match. A parse failure in build
        /// type or version logs a warning and turns the feature off.
        /// </summary>
        public bool IsFeatureEnabled(FeatureConfig config)
        {
            if (config.BuildType == null
                || config.Version == null
                || config.Region == null
                || config.SiteId == null)
            {
                return false;
            }

            // decide by build type
            try
            {
                BuildType configBuildType = (BuildType)Enum.Parse(typeof(BuildType), config.BuildType);
                // The configured build type acts as an upper bound: the feature stays on only when
                // this client's enum value is at most the configured one.
                if (this.buildType > configBuildType)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                LOG.Warn("BuildType format is not valid in config json file.");
                return false;
            }

            // decide by SDK version
            try
            {
                Version configVersion = new Version(config.Version);
                // The configured version is a minimum. With config "2.1", a client at 2.0.5
                // compares lower on the minor part and gets false, while 2.1 or 3.0 passes.
                if (this.version < configVersion)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                LOG.Warn("Version format is not valid in config json file.");
                return false;
            }

            // decide by region
            bool isEnabledForRegion = false;
            // A match is "*" or an exact, case-sensitive equality with this client's region. An
            // empty list leaves the feature off.
            foreach (var r in config.Region)
            {
                if ("*".Equals(r) || this.region.Equals(r))
                {
                    isEnabledForRegion = true;
                }
            }

            // decide by site id
            bool isEnabledForSiteId = false;
            foreach (var configSiteId in config.SiteId)
            {
                // A concrete entry matches only when this client has a site id equal to it;
                // without a site id, only "*" can match.
                if ("*".Equals(configSiteId) || siteId.IfPresent(id => id.Equals(configSiteId)).ValueOrDefault(false))
                {
                    isEnabledForSiteId = true;
                }
            }

            return isEnabledForRegion && isEnabledForSiteId;
        }

        public void Dispose()
        {
            this.webClient.Dispose();
        }
    }
}
