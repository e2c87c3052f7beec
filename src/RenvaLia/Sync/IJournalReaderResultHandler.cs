using System;
using IxbeRex.Metrics;
using RenvaLia.StatusMonitor;

namespace RenvaLia.Sync
{
    /// <summary>
    /// Decides what happens after a journal read failed or succeeded.
    /// </summary>
    public interface IJournalReaderResultHandler : IObservable<JournalHandlerStatus>
    {
        /// <returns>true when the failure was handled, false when it has to be propagated</returns>
        bool HandleFailure(MetricsReport report, Exception failure, out JournalFailureBaseInfo handledFailureInfo);

        void HandleSuccess(MetricsReport report);

        bool IsDriveInReadOnlyMode();
    }
}
