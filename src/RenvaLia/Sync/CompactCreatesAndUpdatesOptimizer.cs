using System;
using System.Collections.Generic;
using IxbeRex.Metrics;
using RenvaLia.FeatureManager;

namespace RenvaLia.Sync
{
    /// <summary>
    /// Compacts the updates that follow the creation of a file into the create: the created file's content is uploaded once.
    /// </summary>
    public class CompactCreatesAndUpdatesOptimizer : BaseOptimizer
    {
        private readonly IFeatureManager featureManager;

        public CompactCreatesAndUpdatesOptimizer(IFeatureManager featureManager)
        {
            this.featureManager = featureManager;
        }

        public override void Optimize(IList<OptimizedEntry> entries, TimeSpan durationSinceLastMessage, MetricsReport report, bool canDeferMessages)
        {
            CompactUpdatesInto(entries, Actions.Create, featureManager);
        }
    }
}
