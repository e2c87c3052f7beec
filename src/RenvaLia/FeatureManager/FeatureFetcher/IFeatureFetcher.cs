/*
 * A disposable source that returns an on or off flag for each feature name.
 */
using System.Collections.Generic;

namespace RenvaLia.FeatureManager.FeatureFetcher
{
    public interface IFeatureFetcher : System.IDisposable
    {
        IDictionary<FeatureName, bool> FetchFeatures();
    }
}
