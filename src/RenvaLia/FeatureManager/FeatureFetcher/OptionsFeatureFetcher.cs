/*
 * Serves a fixed feature map parsed once from the options.Features JSON into an immutable
 * StaticFeatureFetcher; a parse error throws from the constructor.
 */
using System.Collections.Generic;

namespace RenvaLia.FeatureManager.FeatureFetcher
{
    public class OptionsFeatureFetcher : IFeatureFetcher
    {
        private readonly IFeatureFetcher features;

        public OptionsFeatureFetcher(Options options)
        {
            features = new StaticFeatureFetcher(Newtonsoft.Json.JsonConvert.DeserializeObject<IDictionary<FeatureName, bool>>(options.Features), true);
        }

        public IDictionary<FeatureName, bool> FetchFeatures()
        {
            return features.FetchFeatures();
        }

        public void Dispose() { }
    }
}
