/*
 * Contract for sources of feature on/off maps, which are also disposable.
 */
using System;
using System.Collections.Generic;

namespace RenvaLia.FeatureManager.FeatureFetcher
{
    public interface IFeatureFetcher : IDisposable
    {
        IDictionary<FeatureName, bool> FetchFeatures();
    }
}
