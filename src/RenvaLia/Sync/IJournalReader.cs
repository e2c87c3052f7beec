using System;
using RenvaLia.StatusMonitor;

namespace RenvaLia.Sync
{
    /// <summary>
    /// Reads the journal and hands its entries on for processing.
    /// </summary>
    public interface IJournalReader : IObservable<JournalQueueStatus>, IDisposable
    {
        /// <summary>
        /// Reads and processes the journal unless another read is running.
        /// </summary>
        void ReadAll();

        /// <summary>
        /// Reads and processes the whole journal, waiting for a running read.
        /// </summary>
        void Flush();
    }
}
