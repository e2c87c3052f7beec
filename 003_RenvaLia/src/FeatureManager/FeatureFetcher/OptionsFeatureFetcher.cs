/*
 * Reads the feature flags once, at construction, from the JSON text in options.Features, which
 * maps FeatureName keys to booleans. Every fetch is then answered from that fixed map through a
 * StaticFeatureFetcher.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RenvaLia.FeatureManager.FeatureFetcher
{
    public class OptionsFeatureFetcher : IFeatureFetcher
    {
        private readonly IFeatureFetcher features;

        public OptionsFeatureFetcher(Options options)
        {
            this.features = new StaticFeatureFetcher(JsonConvert.DeserializeObject<IDictionary<FeatureName, bool>>(options.Features));
        }

        public IDictionary<FeatureName, bool> FetchFeatures()
        {
            return features.FetchFeatures();
        }

        /// <summary>
        /// Dispose method intentionally left blank
        /// </summary>
        public void Dispose()
        {

        }
    }
}
