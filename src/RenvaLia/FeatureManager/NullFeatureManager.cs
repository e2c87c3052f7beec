/*
 * A do-nothing IFeatureManager: every feature reads as disabled, subscriptions are dropped, and
 * refresh, initialize and dispose have no effect.
 */
namespace RenvaLia.FeatureManager
{
    public class NullFeatureManager : IFeatureManager
    {
        public void Initialize() { }
        /// <summary>
        /// Always false, the same answer FeatureManager gives for an unknown feature, but nothing
        /// is counted.
        /// </summary>
        public bool IsFeatureEnabled(FeatureFetcher.FeatureName featureName) { return false; }
        public void SubscribeEvents(FeatureFetcher.FeatureName featureName, EnableFeatureEventHandler enableFeatureEventHandler, DisableFeatureEventHandler disableFeatureEventHandler) { }
        public void UnsubscribeEvents(FeatureFetcher.FeatureName featureName, EnableFeatureEventHandler enableFeatureEventHandler, DisableFeatureEventHandler disableFeatureEventHandler) { }
        public void UpdateFeatures() { }
        public void Dispose() { }
    }
}
