/*
 * One feature's rule set from the feature config JSON. JSON nulls are skipped, so missing fields
 * stay null.
 */
using IxbeRex;
using IxbeRex.SystemProperties;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RenvaLia.FeatureManager.FeatureFetcher
{
    public class FeatureConfig
    {
        [JsonProperty("ExcludeSystemType", NullValueHandling = NullValueHandling.Ignore)]
        public List<SystemType> ExcludeSystemType { get; set; }

        /// <summary>
        /// Kept as text and parsed during evaluation, so a bad name disables only this feature.
        /// </summary>
        [JsonProperty("BuildType", NullValueHandling = NullValueHandling.Ignore)]
        public string BuildType { get; set; }

        [JsonProperty("Version", NullValueHandling = NullValueHandling.Ignore)]
        public string Version { get; set; }

        /// <summary>
        /// Each entry matches exactly or through the "*" wildcard; an empty list matches nothing.
        /// </summary>
        [JsonProperty("Region", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> Region { get; set; }

        [JsonProperty("SiteId", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> SiteId { get; set; }
    }
}
