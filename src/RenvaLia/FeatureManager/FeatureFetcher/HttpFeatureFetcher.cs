/*
 * Builds this host's feature on/off map from a JSON config. GetConfigJson tries the remote URL
 * first, then the local cache file, then the embedded default resource, and writes every usable
 * remote download to the cache. FetchFeatures parses the text as a map from name to FeatureConfig,
 * falling back to the embedded default if that parse throws. ConvertFromFeatureMap evaluates each
 * entry with IsFeatureEnabled against the system type, build type, version, region and site id
 * given at construction. The one WebClient lives as long as the instance and is released by
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using log4net;
using IxbeRex;
using IxbeRex.Util;
using RenvaLia.Util;
using IxbeRex.Metrics;
using System.Linq;
using IxbeRex.Assets;
using System.Text;
using IxbeRex.SystemProperties;

namespace RenvaLia.FeatureManager.FeatureFetcher
{
    public class HttpFeatureFetcher : IFeatureFetcher
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(HttpFeatureFetcher));
        private readonly string cacheFilePath;
        private readonly string configUrl;
        private readonly IMetricsReporter metricsReporter;
        private readonly SystemType systemType;
        private readonly BuildType buildType;
        private readonly Optional<string> siteId;
        private readonly Version version;
        private readonly string region;
        private readonly IAvailabilityTracker networkAvailabilityTracker;

        /// <summary>
        /// Created once in the constructor, reused by every GetRemoteConfig call and disposed in
        /// Dispose.
        /// </summary>
        private readonly WebClient webClient;

        public HttpFeatureFetcher(SystemType systemType, BuildType buildType, Version version, string region, Optional<string> site, IAvailabilityTracker networkAvailabilityTracker, string cacheFilePath, string configUrl, IMetricsReporter metricsReporter)
        {
            this.systemType = systemType;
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

        public IDictionary<FeatureName, bool> FetchFeatures()
        {
            // This report collects the parse-error count here and, in ConvertFromFeatureMap, one
            // counter per unknown feature key.
            var report = metricsReporter.CreateReport("S3UpdateFeatures");

            string json = GetConfigJson();
            Dictionary<string, FeatureConfig> updatedMap;
            try
            {
                updatedMap = JsonConvert.DeserializeObject<Dictionary<string, FeatureConfig>>(json);
            }
            catch (Exception e)
            {
                LOG.Error("Remote config file in S3 cannot be parsed correctly.", e);
                report.AddCount("remote.config.parse.error." + e.GetType().FullName, 1);
                // The embedded default is parsed with no guard, so an exception here propagates to
                // the caller.
                json = GetDefaultConfig();
                updatedMap = JsonConvert.DeserializeObject<Dictionary<string, FeatureConfig>>(json);
            }

            return ConvertFromFeatureMap(updatedMap, report);
        }

        public Dictionary<FeatureName, bool> ConvertFromFeatureMap(Dictionary<string, FeatureConfig> featureMap, MetricsReport report)
        {
            var result = new Dictionary<FeatureName, bool>();
            foreach (var feature in featureMap)
            {
                // Enum.TryParse is case-sensitive here, so "featureA" does not match FeatureA; a
                // numeric key such as "7" also parses.
                if (Enum.TryParse(feature.Key, out FeatureName enumFeature))
                {
                    result.Add(enumFeature, IsFeatureEnabled(feature.Value));
                }
                else
                {
                    LOG.Error($"Feature '{feature.Key}' doesn't exist. Probably it's misspelled.");
                    // The counter is named by the raw unknown key, so each misspelling is tallied
                    // separately.
                    report.AddCount(feature.Key, 1);
                }
            }

            return result;
        }

        /// <summary>
        /// If hitting remote end to fetch file has issue then load them from local cache
        /// </summary>
        public string GetConfigJson()
        {
            var report = metricsReporter.CreateReport("GetConfigJson");

            var json = Optional.empty<string>();
            try
            {
                // Exceptions that GetRemoteConfig rethrows, when the network counts as available,
                // are caught below and fall through to the cache.
                json = MetricsUtils.Instrument(report, "remote", GetRemoteConfig, false);
            }
            catch (Exception e)
            {
                LOG.Warn("The remote feature configuration file is not available.", e);
            }

            // Blank or whitespace-only remote text counts as a failure: it neither overwrites the
            // cache nor is returned.
            if (json.HasValue && !String.IsNullOrWhiteSpace(json.Value))
            {
                // Saved before returning, so a later failed fetch can reuse the latest good copy.
                Files.SafeWriteTextToFile(cacheFilePath, json.Value);
                return json.Value;
            }

            json = GetConfigFromCache();

            // A missing or blank cache falls back to the embedded default, so this method always
            // returns some text.
            return (json.HasValue && !String.IsNullOrWhiteSpace(json.Value)) ? json.Value : GetDefaultConfig();
        }

        public string GetDefaultConfig()
        {
            // The embedded resource bytes are decoded as UTF-8.
            return Encoding.UTF8.GetString(FileResources.FeatureConfig);
        }

        public Optional<string> GetRemoteConfig()
        {
            try
            {
                return Optional.of(webClient.DownloadString(configUrl));
            }
            catch (Exception)
            {
                // If the network counts as available, the failure is rethrown for GetConfigJson to
                // log; if not, an empty result goes quietly to the cache.
                if (networkAvailabilityTracker.IsAvailable())
                {
                    throw;
                }
                else
                {
                    return Optional.empty<string>();
                }
            }
        }

        public Optional<string> GetConfigFromCache()
        {
            return Files.ReadFile(cacheFilePath);
        }

        /// <summary>
        /// Applies the same per-entry rules as ConvertFromFeatureMap but keeps the string keys, so
        /// unknown names are kept rather than dropped.
        /// </summary>
        private Dictionary<string, bool> ConvertFeatures(Dictionary<string, FeatureConfig> updatedMap)
        {
            var currentMap = new Dictionary<string, bool>();
            foreach (var key in updatedMap.Keys)
            {
                var config = updatedMap[key];
                var enabled = IsFeatureEnabled(config);
                currentMap.Add(key, enabled);
            }

            return currentMap;
        }

        /// <summary>
        /// Every rule must pass. A missing field, a bad format, an excluded system type, a newer
        /// required build or version, or no region or site match each returns false.
        /// </summary>
        public bool IsFeatureEnabled(FeatureConfig config)
        {
            // ExcludeSystemType is not required; null or empty means nothing is excluded.
            if (config.BuildType == null || config.Version == null || config.Region == null || config.SiteId == null)
            {
                return false;
            }

            try
            {
                var excludeSystemTypes = config.ExcludeSystemType;
                if (!Collections.IsNullOrEmpty(excludeSystemTypes) && excludeSystemTypes.Contains(systemType))
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                LOG.Warn("excludeSystemTypes information is not valid in config json file.", e);
                return false;
            }

            BuildType configBuildType;
            try
            {
                // Case-sensitive and, unlike AssemblyBuildType, without upper-casing.
                configBuildType = (BuildType)Enum.Parse(typeof(BuildType), config.BuildType);
            }
            catch (Exception)
            {
                LOG.Warn("BuildType format is not valid in config json file.");
                return false;
            }
            // Uses BuildType's numeric order. If the config names a member with value 2, hosts
            // whose build type is 0–2 pass and 3 fails.
            if (buildType > configBuildType)
            {
                return false;
            }

            Version configVersion;
            try
            {
                // System.Version needs two to four numeric parts: "1.2" parses, "1" or "abc"
                // throws.
                configVersion = new Version(config.Version);
            }
            catch (Exception)
            {
                LOG.Warn("Version format is not valid in config json file.");
                return false;
            }
            // The config version is a minimum. With config "2.3", host 2.2.9 is disabled and 2.3.0
            // passes, because 2.3 with no build part sorts below 2.3.0.
            if (version < configVersion)
            {
                return false;
            }

            var matchRegion = false;
            foreach (var configRegion in config.Region)
            {
                // "*" matches any region; otherwise the match is exact and case-sensitive.
                if ("*".Equals(configRegion) || region.Equals(configRegion))
                {
                    matchRegion = true;
                }
            }

            var matchSiteId = false;
            foreach (var configSiteId in config.SiteId)
            {
                // An entry counts if it is "*" or equals the host site id; the lambda runs only
                // when a site id is present.
                if (!"*".Equals(configSiteId) && !siteId.IfPresent(id => id.Equals(configSiteId)).ValueOrDefault())
                {
                    continue;
                }

                matchSiteId = true;
            }


            // The region and site checks must both succeed.
            return matchRegion && matchSiteId;
        }

        public void Dispose()
        {
            webClient.Dispose();
        }
    }
}
