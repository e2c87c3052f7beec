/*
 * Declares a feature manager contract and two handler delegates with the standard sender and
 * EventArgs shape. Implementations answer per-feature queries and accept a pair of enable and
 * disable handlers for one feature.
 */
using System;

namespace AlbeRix.FeatureManager
{
    public delegate void EnableFeatureEventHandler(Object sender, System.EventArgs e);

    public delegate void DisableFeatureEventHandler(Object sender, System.EventArgs e);

    public interface IFeatureManager
    {
        void Initialize();

        bool IsFeatureEnabled(AlbeRix.FeatureManager.FeatureFetcher.FeatureName featureName);

        void UpdateFeatures();

        void SubscribeEvents(AlbeRix.FeatureManager.FeatureFetcher.FeatureName featureName, EnableFeatureEventHandler enableFeatureEventHandler, DisableFeatureEventHandler disableFeatureEventHandler);
    }
}
