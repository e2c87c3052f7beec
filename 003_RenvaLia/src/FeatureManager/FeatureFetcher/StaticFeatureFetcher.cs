/*
 * Returns a fixed map. The constructor copies the given dictionary into an ImmutableDictionary, so
 * later edits to the source are not seen and callers get the same read-only instance on each
 * fetch. The parameterless form yields an empty map.
 */
using System.Collections.Generic;

using System.Collections.Immutable;

namespace RenvaLia.FeatureManager.FeatureFetcher
{
    internal class StaticFeatureFetcher : IFeatureFetcher
    {
        private readonly IDictionary<FeatureName, bool> featureMap;

        public StaticFeatureFetcher() : this(new Dictionary<FeatureName, bool>())
        {
            
        }

        public StaticFeatureFetcher(IDictionary<FeatureName, bool> featureMap)
        {
            this.featureMap = featureMap.ToImmutableDictionary();
        }

        public IDictionary<FeatureName, bool> FetchFeatures()
        {
            return featureMap;
        }

        /// <summary>
        /// Dispose method intentionally left blank
        /// </summary>
        public void Dispose()
        {
            
        }
    }
}
