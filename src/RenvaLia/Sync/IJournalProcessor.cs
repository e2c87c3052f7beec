using System.Collections.Generic;
using IxbeRex.Metrics;

namespace RenvaLia.Sync
{
    /// <summary>
    /// Processes a batch of optimized journal entries, completing each entry that it processed.
    /// </summary>
    public interface IJournalProcessor
    {
        void Process(IList<OptimizedEntry> entries, bool driveInReadOnlyMode, MetricsReport report);
    }
}
