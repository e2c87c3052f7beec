/*
 * Declares a disposable feature manager that reports whether a feature is enabled, refreshes its
 * flags and accepts enable and disable handlers per feature. Both handler delegates use the
 * sender-and-EventArgs shape.
 */
using RenvaLia.FeatureManager.FeatureFetcher;

namespace RenvaLia.FeatureManager
{
    public delegate void EnableFeatureEventHandler(object sender, System.EventArgs e);
    public delegate void DisableFeatureEventHandler(object sender, System.EventArgs e);

    public interface IFeatureManager : System.IDisposable
    {
        void Initialize();
        bool IsFeatureEnabled(FeatureName featureName);
        void UpdateFeatures();

        /// <summary>
        /// Unsubscribing takes the same feature and handler pair, so callers need to keep the
        /// delegates they subscribed.
        /// </summary>
        void SubscribeEvents(FeatureName featureName,
                             EnableFeatureEventHandler enableFeatureEventHandler,
                             DisableFeatureEventHandler disableFeatureEventHandler);

        void UnsubscribeEvents(FeatureName featureName,
                               EnableFeatureEventHandler enableFeatureEventHandler,
                               DisableFeatureEventHandler disableFeatureEventHandler);
    }
}
