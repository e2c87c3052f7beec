/*
 * Declares a disposable fetcher that returns a map from feature name to a boolean.
 */
using System;
using System.Collections.Generic;

namespace AlbeRix.FeatureManager.FeatureFetcher
{
    public enum FeatureName
    {
        NameForTest,
        Search
    }

    public interface IFeatureFetcher : IDisposable
    {
        Dictionary<FeatureName, bool> FetchFeatures();
    }
}
