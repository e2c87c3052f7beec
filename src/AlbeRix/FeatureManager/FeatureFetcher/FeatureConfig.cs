/*
 * Describes one feature's rollout rule as read from JSON, where any missing field stays null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AlbeRix.FeatureManager.FeatureFetcher {
    public class FeatureConfig {
        [JsonProperty("BuildType", NullValueHandling = NullValueHandling.Ignore)]
        public string BuildType { get; set; }

        [JsonProperty("Version", NullValueHandling = NullValueHandling.Ignore)]
        public string Version { get; set; }

        [JsonProperty("Region", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> Region { get; set; }

        [JsonProperty("SiteId", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> SiteId { get; set; }
    }
}
