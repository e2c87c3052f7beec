/*
 * Implements the feature manager contract with no state. Every lookup returns false, and setup,
 * refresh, subscription and disposal do nothing, so subscribed handlers are never called.
 */
using RenvaLia.StatusMonitor;

using RenvaLia.FeatureManager.FeatureFetcher;

namespace RenvaLia.FeatureManager
{
    public class NullFeatureManager : IFeatureManager
    {
        public void Initialize()
        {
            //intentionally empty
        }

        public bool IsFeatureEnabled(FeatureName featureName)
        {
            return false;
        }

        public void SubscribeEvents(FeatureName featureName, EnableFeatureEventHandler enableFeatureEventHandler, DisableFeatureEventHandler disableFeatureEventHandler)
        {
            //intentionally empty
        }

        public void UpdateFeatures()
        {
            //intentionally empty
        }

        public void Dispose()
        {
            //intentionally empty
        }
    }
}
