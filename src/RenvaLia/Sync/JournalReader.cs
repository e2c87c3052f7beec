/*
 * Runs one pass of journal processing: while holding a monitor on the journal object, it reads
 * every entry, turns them into a batch, runs the batch through each optimizer in list order, and
 * hands what remains to the processor, publishing DriveState changes to observers. ReadAll is the
 * periodic path. It skips the pass when offline or when another pass holds the lock, and routes
 * failures to the result handler, which may consume them. Flush waits for the lock and lets
 * failures reach its caller. Two values persist across passes: the time of the first
 * unavailable-journal error in a run, and the creation time of the newest entry seen.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using RenvaLia.Metrics;
using RenvaLia.StorageProvider.Exceptions;
using RenvaLia.Sync.Exceptions;
using log4net;
using Amazon.WorkDocs.Model;
using RenvaLia.Util.Net;
using RenvaLia.Util;
using Options = RenvaLia.Options;
using RenvaLia.StatusMonitor;
using RenvaLia.FeatureManager;
using RenvaLia.StorageProvider.WorkDocs.Util;
using RenvaLia.Native;
using IxbeRex;
using EvmeLor;
using FeatureFetcher = RenvaLia.FeatureManager.FeatureFetcher;

namespace RenvaLia.Sync
{
    /// <summary>
    /// Reads from a Journal and forwards a list of changes to the IJournalProcessor, optimizing
    /// changes against a list of optimizers.
    /// </summary>
    public class JournalReader : Observable<JournalQueueStatus>, IJournalReader
    {
        internal const string JOURNAL_READ_TIME_METRIC = "JournalReadTime";

        //Time allowed with journal exceptions being thrown from the begging of them before propagate up
        private static TimeSpan JOURNAL_EXCEPTION_GRACE_PERIOD = TimeSpan.FromMinutes(90);
        private static readonly ILog LOG = LogManager.GetLogger(typeof(JournalReader));

        private static string APP_BUILD_TYPE = Constants.BUILD_TYPE.Description();
        private static string APP_VERSION = Constants.VERSION.ToString();

        private readonly IJournal journal;
        private readonly IList<Optimizer> optimizers;
        private readonly IJournalProcessor processor;
        private readonly IFeatureManager featureManager;
        private readonly IxbeRex.Metrics.IMetricsReporter metricsReporter;
        private readonly IxbeRex.Util.ITimeProvider timeProvider;
        private readonly IAvailabilityTracker availabilityTracker;
        private readonly TimeSpan journalExceptionGracePreriod;
        /// <summary>
        /// Set on the first unavailable-journal error of a run and cleared by the next successful
        /// read. Internal access lets other code in the assembly read or preset it.
        /// </summary>
        internal IxbeRex.Util.Optional<DateTime> firstJournalException = IxbeRex.Util.Optional.Empty<DateTime>();
        private readonly IJournalReaderResultHandler journalReaderResultHandler;
        /// <summary>
        /// Creation time of the newest entry read so far. It is kept between passes, so an empty
        /// read still measures from the last entry seen. It starts at DateTime.MinValue, so before
        /// any entry arrives the computed gap is very large.
        /// </summary>
        private DateTime lastMessageSeen = DateTime.MinValue;

        public JournalReader(IJournal journal, IList<Optimizer> optimizers, IJournalProcessor processor, IFeatureManager featureManager, IxbeRex.Metrics.IMetricsReporter metricsReporter, IAvailabilityTracker availabilityTracker, IJournalReaderResultHandler journalReaderResultHandler) {
            this.journal = journal;
            this.optimizers = optimizers;
            this.processor = processor;
            this.featureManager = featureManager;
            this.metricsReporter = metricsReporter;
            this.timeProvider = IxbeRex.Util.DefaultTimeProvider.INSTANCE;
            this.availabilityTracker = availabilityTracker;
            this.journalExceptionGracePreriod = JOURNAL_EXCEPTION_GRACE_PERIOD;
            this.journalReaderResultHandler = journalReaderResultHandler;
        }

        /// <summary>
        /// Same as the public constructor, except that the clock and the grace period are passed in
        /// instead of the default time provider and the 90-minute constant.
        /// </summary>
        internal JournalReader(IJournal journal, IList<Optimizer> optimizers, IJournalProcessor processor, IFeatureManager featureManager, IxbeRex.Metrics.IMetricsReporter metricsReporter, IxbeRex.Util.ITimeProvider timeProvider, IAvailabilityTracker availabilityTracker, TimeSpan journalExceptionGracePreriod, IJournalReaderResultHandler journalReaderResultHandler) {
            this.journal = journal;
            this.optimizers = optimizers;
            this.processor = processor;
            this.featureManager = featureManager;
            this.metricsReporter = metricsReporter;
            this.timeProvider = timeProvider;
            this.availabilityTracker = availabilityTracker;
            this.journalExceptionGracePreriod = journalExceptionGracePreriod;
            this.journalReaderResultHandler = journalReaderResultHandler;
        }

        /// <summary>
        /// Assumes that the caller has the exclusive driveWriteAccess lock.
        /// Retrieves all entries in the Journal, optimizes them, and then forwards them to the
        /// IJournalProcessor.
        /// </summary>
        public void ReadAll() {
            IxbeRex.Metrics.MetricsReport report = metricsReporter.CreateReport("JournalRead");

            // The offline check runs before any lock is taken, so an offline pass records
            // Skip.Offline and touches neither the journal nor observers.
            if (!availabilityTracker.IsAvailable()) {
                LOG.Info("Skipping journal processing collection as network is not available");
                report.AddCount("Skip.Offline", 1);
                return;
            }
            bool isRequired = false;
            // Read-only state is sampled once, before the lock, and that value is used for the
            // whole pass.
            var driveInReadOnlyMode = IsDriveInReadOnlyMode();
            // isRequired is false here, so if another thread holds the journal lock the pass is
            // skipped instead of blocking.
            ReadInstrumentedOnLock(isRequired, report, () => {
                try {
                    ReadInstrumented(isRequired, driveInReadOnlyMode, report);
                    // Success is reported only after the whole read, optimize and process sequence
                    // returns without throwing.
                    journalReaderResultHandler.HandleSuccess(report);
                }
                catch (Exception e) {
                    // A false result (handler feature off, or the failure classed as fatal)
                    // rethrows the original exception with its stack; a true result consumes it.
                    if (journalReaderResultHandler.HandleFailure(report, e, out var handledFailureInfo) == false) {
                        throw;
                    }
                    // Only a switch to read-only sets the drive state to Error; a consumed
                    // retryable failure leaves the last published state in place.
                    if (handledFailureInfo.Action == JournalFailureAction.ConsumeTheFailureAndSwitchToReadOnly) {
                        Notify(DriveState.Error);
                    }
                }
            });
        }

        /// <summary>
        /// Unlike ReadAll, Flush does not check availability, waits for the lock, and never
        /// consults the result handler, so any failure reaches the caller.
        /// </summary>
        public void Flush() {
            bool isRequired = true;
            var driveInReadOnlyMode = IsDriveInReadOnlyMode();
            IxbeRex.Metrics.MetricsReport report = metricsReporter.CreateReport("JournalFlush");
            ReadInstrumentedOnLock(isRequired, report, () => {
                ReadInstrumented(isRequired, driveInReadOnlyMode, report);
            });
        }

        private bool IsSpecialProcessingWhenInReadOnlyModeEnabled() {
            return featureManager
                    .IsFeatureEnabled(FeatureFetcher.FeatureName
                        .SpecialJournalProcessingWhenDriveIsInReadOnlyMode);
        }

        /// <summary>
        /// Both the SpecialJournalProcessingWhenDriveIsInReadOnlyMode feature and the result
        /// handler must report read-only; if either is false the result is false.
        /// </summary>
        private bool IsDriveInReadOnlyMode() {
            if (IsSpecialProcessingWhenInReadOnlyModeEnabled() == false) {
                return false;
            }
            return journalReaderResultHandler.IsDriveInReadOnlyMode();
        }

        /// <summary>
        /// Runs criticalAction while holding the monitor on the journal object, which serialises
        /// passes from ReadAll, Flush and any other reader built on the same journal instance.
        /// </summary>
        private void ReadInstrumentedOnLock(bool isRequired, IxbeRex.Metrics.MetricsReport report, Action criticalAction) {
            IxbeRex.Metrics.MetricsUtils.Instrument(report, "local", () => {
                var @lock = false;
                try {
                    if (isRequired) {
                        // Monitor.Enter sets @lock itself only once the lock is held, so the
                        // finally block never exits a monitor that was not entered.
                        System.Threading.Monitor.Enter(journal, ref @lock);
                    }
                    else if (System.Threading.Monitor.TryEnter(journal) == false) {
                        // Another thread holds the lock, so the action is not run. The finally
                        // block still records the complete duration but does not call Exit.
                        return;
                    }
                    // Reached only after one of the two branches has acquired the lock; for the
                    // TryEnter branch this is the only place @lock becomes true.
                    @lock = true;
                    criticalAction();
                }
                finally {
                    report.AddDurationSinceReportStart("complete");
                    if (@lock) {
                        System.Threading.Monitor.Exit(journal);
                    }
                }
            }, false);
        }

        private void ReadInstrumented(bool isRequired, bool driveInReadOnlyMode, IxbeRex.Metrics.MetricsReport report) {
            LOG.Info("Reading entries from the journal, version: " + APP_VERSION + "-" + APP_BUILD_TYPE);
            IList<OptimizedEntry> batch = new List<OptimizedEntry>();
            // Captured before the read; the same value drives both the read-time metric and the
            // gap since the last message.
            DateTime now = timeProvider.Now;
            IList<JournalEntry> allEntries;
            TimeSpan timeSinceLastMessageSeen;
            try {
                using (Profiler.Measure(null, null, null, null, null, null, null, null, null, null,
                                        null, null, null, null, null, null, null, null, null, null,
                                        "IJournal.GetAllEntries")) {
                    allEntries = journal.GetAllEntries();
                }
                // A successful read ends any run of unavailable-journal errors: the recovery time
                // is reported and the start time is cleared, so the next error starts a new grace
                // period.
                firstJournalException.IfPresent(value => report.AddDuration("JournalException.RecoveredAfter", timeProvider.Now - value));
                firstJournalException = IxbeRex.Util.Optional.Empty<DateTime>();
                report.AddDuration(JOURNAL_READ_TIME_METRIC, timeProvider.Now - now);
            }
            catch (Exception e) {
                // Errors other than IJournalUnavailableException are always wrapped and thrown,
                // whatever isRequired or the grace period.
                if (!(e is IJournalUnavailableException)) {
                    throw new IxbeRex.Exceptions.JournalProcessingException($"Failure when reading entries from the journal queue", e);
                }
                TimeSpan intervalSinceFirstJournalException;
                // The first error of a run records its time and counts as zero elapsed; later
                // errors measure from that time.
                if (!firstJournalException.HasValue) {
                    firstJournalException = IxbeRex.Util.Optional.Of<DateTime>(timeProvider.Now);
                    intervalSinceFirstJournalException = TimeSpan.Zero;
                }
                else {
                    intervalSinceFirstJournalException = timeProvider.Now - firstJournalException.Value;
                }
                var specificJournalException = e as IJournalUnavailableException;
                report.AddCount($"JournalException.{specificJournalException.ErrorLabel}", 1);
                report.AddDuration($"JournalException.{specificJournalException.ErrorLabel}", intervalSinceFirstJournalException);
                // Thrown when the error is not retriable, when the caller is Flush, or once the
                // grace period is exceeded; otherwise the pass continues with no entries.
                if (!specificJournalException.isRetriable() || isRequired || intervalSinceFirstJournalException > journalExceptionGracePreriod) {
                    throw new IxbeRex.Exceptions.JournalProcessingException($"Failure when reading entries from the journal queue", e);
                }
                LOG.Info($"Failure when reading entries from the journal queue (WinErrorCode='{e.HResultToErrorCode()}'): intervalSinceFirstJournalException='{intervalSinceFirstJournalException}'", e);
                // With an empty entry list the rest of the pass runs on an empty batch, which ends
                // by notifying UpToDate.
                allEntries = new List<JournalEntry>();
            }

            if (allEntries.Count > 0) {
                // The last entry in the list is treated as the newest, and its creation ticks
                // become lastMessageSeen.
                lastMessageSeen = new DateTime(allEntries[allEntries.Count - 1].CreationTicks);
            }

            // With DisallowDelayOnFutureJounralEntries off, a last message at or after now clamps
            // the gap to zero; with it on, the subtraction runs and can go negative. Example: now
            // 10:00 and last entry 10:05 give zero with the feature off and minus five minutes
            // with it on.
            if (!featureManager.IsFeatureEnabled(FeatureFetcher.FeatureName.DisallowDelayOnFutureJounralEntries) && now.CompareTo(lastMessageSeen) <= 0) {
                timeSinceLastMessageSeen = TimeSpan.Zero;
            }
            else {
                timeSinceLastMessageSeen = now.Subtract(lastMessageSeen);
            }

            foreach (JournalEntry entry in allEntries) {
                batch.Add(new OptimizedEntry(entry));
                // Records each entry's age at the moment it is batched, on that entry's own
                // report; an entry created 3 seconds ago gets a journal duration of 3 seconds.
                entry.MetricsReport.AddDuration("journal", TimeSpan.FromTicks(timeProvider.Now.Ticks - entry.CreationTicks));
            }
            report.AddCount("batchSize", batch.Count);
            LOG.Info("Optimizing batch of size " + batch.Count);
            // Periodic reads pass true and Flush passes false to every optimizer.
            var blockConcurrency = !isRequired;
            using (Profiler.Measure("OptimizersCount", optimizers.Count, null, null, null, null, null, null, null, null,
                                    null, null, null, null, null, null, null, null, null, null,
                                    "Optimizers.Optimize")) {
                // Optimizers run in list order and each changes the same batch in place, so later
                // optimizers see the output of earlier ones.
                foreach (Optimizer optimizer in optimizers) {
                    optimizer.Optimize(batch, timeSinceLastMessageSeen, report, blockConcurrency);
                }
            }

            LOG.Info("Processing batch of size " + batch.Count);

            report.AddCount("optimizedBatchSize", batch.Count);
            report.AddCount("preProcessedBatchSize", batch.Count);
            report.AddCount("batchEmpty", batch.Count > 0 ? 0 : 1);
            // An empty batch, including one that the optimizers emptied, skips the processor and
            // reports UpToDate.
            if (batch.Count <= 0) {
                Notify(DriveState.UpToDate);
                return;
            }

            try {
                Notify(DriveState.Syncing);
                using (Profiler.Measure(null, null, null, null, null, null, null, null, null, null,
                                        null, null, null, null, null, null, null, null, null, null,
                                        "IJournalProcessor.Process")) {
                    // driveInReadOnlyMode is the value sampled in ReadAll or Flush before the lock
                    // was taken.
                    processor.Process(batch, driveInReadOnlyMode, report);
                }

                LOG.Info("Completed batch of journal entries");
                Notify(DriveState.UpToDate);
            }
            catch (Exception e) {
                // With the result handler feature on, every processing failure is wrapped and
                // thrown, so ReadAll hands it to the handler and Flush passes it to its caller.
                if (featureManager.IsFeatureEnabled(FeatureFetcher.FeatureName
                        .JournalReaderResultHandlerEnabled)) {
                        throw new IxbeRex.Exceptions.JournalProcessingException($"Failure when processing the journal - {e.Message}", e);
                    }
                else {
                    // With the feature off, the exception classification below decides whether to
                    // throw.
                    HandleProcessException(e, isRequired);
                }
            }
        }

        /// <summary>
        /// When called from ReadAll, exceptions of the listed types end the pass quietly: the
        /// method returns and no state is published after Syncing. Any other exception, or any
        /// exception during Flush, publishes Error and is rethrown wrapped.
        /// </summary>
        private void HandleProcessException(Exception e, bool isRequired) {
            var haltJournalProcessing = true;
            if (e is ThrottlingException) {
                LOG.Debug("Aborting processing journal because service is throttling calls.", e);
            }
            else if (e is NoServerConnectionException) {
                LOG.Debug("Aborting processing journal because server connection is unavailable.", e);
            }
            else if (e is InvalidAccessTokenException) {
                LOG.Debug("Aborting processing journal because access token is invalid.", e);
            }
            else if (e is StorageLimitWillExceedException) {
                LOG.Debug("Aborting processing journal because WorkDocs storage limit would be exceeded.", e);
            }
            else if (e is StorageLimitExceededException) {
                LOG.Debug("Aborting processing journal because WorkDocs storage limit has exceeded.", e);
            }
            else if (e is IxbeRex.Exceptions.RetryableException) {
                LOG.Debug("Aborting processing journal because a journal entry cannot be processed at this time.", e);
            }
            else {
                haltJournalProcessing = false;
            }

            if (!haltJournalProcessing || isRequired) {
                Notify(DriveState.Error);
                throw new IxbeRex.Exceptions.JournalProcessingException($"Failure when processing the journal - {e.Message}", e);
            }
        }

        /// <summary>
        /// Disposes the journal passed in at construction.
        /// </summary>
        public void Dispose() {
            journal.Dispose();
        }

        /// <summary>
        /// Tags each state with DriveComponent.JournalReader before sending it to observers.
        /// </summary>
        private void Notify(DriveState state) {
            var status = new JournalQueueStatus(state, DriveComponent.JournalReader);
            Notify(status);
        }
    }
}
