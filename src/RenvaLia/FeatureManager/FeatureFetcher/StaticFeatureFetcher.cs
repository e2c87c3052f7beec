/*
 * Serves a feature map fixed at construction. With the default immutable flag the map is an
 * ImmutableDictionary, whose IDictionary setter throws, so AddFeature throws. Otherwise it holds a
 * private copy that AddFeature can change.
 */
using System.Collections.Generic;
using System.Collections.Immutable;

namespace RenvaLia.FeatureManager.FeatureFetcher
{
    public class StaticFeatureFetcher : IFeatureFetcher
    {
        private readonly IDictionary<FeatureName, bool> featureMap;

        public StaticFeatureFetcher(bool immutable = true) : this(new Dictionary<FeatureName, bool>(), immutable) { }

        public StaticFeatureFetcher(IDictionary<FeatureName, bool> featureMap, bool immutable = true)
        {
            if (immutable)
            {
                this.featureMap = featureMap.ToImmutableDictionary();
            }
            else
            {
                // Copied, so later changes to the caller's dictionary do not show through.
                this.featureMap = new Dictionary<FeatureName, bool>(featureMap);
            }
        }

        public IDictionary<FeatureName, bool> FetchFeatures()
        {
            // Returns the stored map itself, so later AddFeature changes are visible to anyone
            // holding it.
            return featureMap;
        }

        public void AddFeature(FeatureName feature, bool enabled)
        {
            if (!featureMap.ContainsKey(feature))
            {
                featureMap[feature] = false;
            }
            featureMap[feature] = enabled;
        }

        public void Dispose() { }
    }
}
