using System;
using System.Collections.Generic;
using IxbeRex.Metrics;
using RenvaLia.FeatureManager;

namespace RenvaLia.Sync
{
    /// <summary>
    /// Compacts repeated updates of a file into the first one: the file's content is uploaded once.
    /// </summary>
    public class CompactUpdatesOptimizer : BaseOptimizer
    {
        private readonly IFeatureManager featureManager;

        public CompactUpdatesOptimizer(IFeatureManager featureManager)
        {
            this.featureManager = featureManager;
        }

        public override void Optimize(IList<OptimizedEntry> entries, TimeSpan durationSinceLastMessage, MetricsReport report, bool canDeferMessages)
        {
            CompactUpdatesInto(entries, Actions.Update, featureManager);
        }
    }
}
