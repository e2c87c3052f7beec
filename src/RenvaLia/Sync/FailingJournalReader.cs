using RenvaLia.Util;
using IxbeRex.Metrics;
using System;

namespace RenvaLia.Sync
{
    using IxbeRex.Exceptions;
    using RenvaLia.StatusMonitor;

    /// <summary>
    /// FailingJournalReader. Will fail during Flush (if journal is
    /// not empty) based on the <see cref="JournalFailureReason"/> provided.
    /// </summary>
    public class FailingJournalReader : Observable<JournalQueueStatus>, IJournalReader
    {
        /// <summary>
        /// Defaults to None when the constructor's reason string does not parse as an enum name,
        /// including when it is null.
        /// </summary>
        internal JournalFailureReason JournalFailureReason { get; set; }

        private readonly IJournal journal;

        private readonly IJournalReaderResultHandler journalReaderResultHandler;

        private readonly IMetricsReporter metricsReporter;

        public FailingJournalReader(
            IJournal journal,
            IJournalReaderResultHandler journalReaderResultHandler,
            IMetricsReporter metricsReporter,
            string failureReason)
        {
            this.journal = journal;
            this.journalReaderResultHandler = journalReaderResultHandler;
            this.metricsReporter = metricsReporter;
            this.JournalFailureReason = Enum.TryParse(
                failureReason, out JournalFailureReason reason) ? reason : JournalFailureReason.None;
        }

        public void Flush()
        {
            // With no reason set, any pending entry throws LetItCrashException. That exception is
            // a DoNotRestartAppException, and the entries are never read.
            if (JournalFailureReason == JournalFailureReason.None)
            {
                if (journal.GetAllEntries().Count > 0)
                {
                    // This causes traversal to crash with
                    // exceptions past max attempts.
                    throw new LetItCrashException();
                }
            }
            else
            {
                // When a particular JournalFailureReason is specified
                // always attempts flushing and throws exception
                // if there are any journal entries.
                // This exception is also used to determine (in TraversalService)
                // if this trigger for simulated failure was intended
                // to result in reset of journal and switch to read only mode.
                try
                {
                    // The drive is shown as Syncing before the simulated failure is thrown.
                    if (journal.GetAllEntries().Count > 0)
                    {
                        this.Notify(DriveState.Syncing);
                        throw JournalFailureReasonToSimulatedExceptionMapper.ToException(JournalFailureReason);
                    }
                    else
                    {
                        // An empty journal reports success even though a failure reason is set.
                        journalReaderResultHandler.HandleSuccess(metricsReporter.CreateReport("FailingJournalReader"));
                    }
                }
                catch (Exception e)
                {
                    // The catch also gets exceptions from HandleSuccess. If the handler does not
                    // consume the failure, a fresh simulated exception of the same reason is
                    // thrown.
                    if (!journalReaderResultHandler.HandleFailure(
                        metricsReporter.CreateReport("FailingJournalReader"),
                        e, 
                        out JournalFailureBaseInfo failureInfo))
                    {
                        throw JournalFailureReasonToSimulatedExceptionMapper.ToException(JournalFailureReason);
                    }
                    else
                    {
                        // In case of read-only, we need to mark the drive
                        // with error state, as the journal reader will set back drive
                        // state to synchronizing after failure handled.
                        if(failureInfo.Action == JournalFailureAction.ConsumeTheFailureAndSwitchToReadOnly)
                        {
                            // Only a switch to read-only leaves the drive in Error; other handled
                            // failures send no further state.
                            this.Notify(DriveState.Error);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reading is always just the simulated flush; entries are never handed out.
        /// </summary>
        public void ReadAll()
        {
            this.Flush();
        }

        public void Dispose()
        {
            // Disposes the journal passed in, so the caller must not keep using it.
            journal.Dispose();
        }

        private void Notify(RenvaLia.StatusMonitor.DriveState state)
        {
            JournalQueueStatus status = new JournalQueueStatus(state,
                DriveComponent.JournalReader);
            this.Notify(status);
        }
    }

    /// <summary>
    /// LetItCrashException exception that should be ignored by the Supervisor trying to restart
    /// the Traversal service.
    /// </summary>
    internal class LetItCrashException : Exception, DoNotRestartAppException
    {

    }
}
