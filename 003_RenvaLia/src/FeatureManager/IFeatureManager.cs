/*
 * Contract for a feature manager: one-time setup, flag lookup by FeatureName, on-demand refresh,
 * enable/disable handler subscription, and disposal.
 */
using System;

using RenvaLia.StatusMonitor;

using RenvaLia.FeatureManager.FeatureFetcher;

namespace RenvaLia.FeatureManager
{
    public interface IFeatureManager : IDisposable
    {
        void Initialize();

        bool IsFeatureEnabled(FeatureName featureName);

        void UpdateFeatures();

        void SubscribeEvents(FeatureName featureName, EnableFeatureEventHandler enableFeatureEventHandler, DisableFeatureEventHandler disableFeatureEventHandler);
    }
}
