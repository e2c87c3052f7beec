using System;
using System.Collections.Generic;
using IxbeRex.Metrics;

namespace RenvaLia.Sync
{
    /// <summary>
    /// Rewrites a batch of journal entries before it is processed, e.g. by eliding entries that a later one makes needless.
    /// </summary>
    public interface Optimizer
    {
        /// <param name="entries">the batch, in the order the entries were added</param>
        /// <param name="durationSinceLastMessage">time since the last entry of the batch was added</param>
        /// <param name="report">metrics of the read</param>
        /// <param name="canDeferMessages">whether entries may be held back for a later read</param>
        void Optimize(IList<OptimizedEntry> entries, TimeSpan durationSinceLastMessage, MetricsReport report, bool canDeferMessages);
    }
}
