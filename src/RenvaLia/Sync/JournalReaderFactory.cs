/*
 * Builds the journal reader and the recovery path around it. Create wires a
 * DefaultJournalProcessor into one of two readers. When the options demand failure it uses a
 * FailingJournalReader; otherwise it uses a JournalReader with the standard optimizer chain. It
 * also returns a factory for the timer that drives periodic reads. ProcessRemainingJournalMessages
 * flushes the live reader with reference tracking switched off. If that flush throws, it replays
 * the journal through a fresh reader backed by RecoveryJournalProcessor and then clears the cache.
 */
using RenvaLia.Cache;
using RenvaLia.FeatureManager;
using RenvaLia.Native;
using RenvaLia.StorageProvider;
using RenvaLia.Util;
using RenvaLia.Reference;
using log4net;
using System;
using System.Collections.Generic;
using Options = RenvaLia.Options;
using System.Threading;
using EvmeLor;

namespace RenvaLia.Sync {
    public static class JournalReaderFactory {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(JournalReaderFactory));

        /// <summary>
        /// The timer is not created here; the caller gets a factory through journalTimerFactory and
        /// decides when to start it.
        /// </summary>
        public static IJournalReader Create(Options options, IJournal journal, IMetadataManager metadataManager, IStorageProvider storageProvider, ICacheManager cacheManager, IReferenceManager<long> refManager, bool performCreateDeleteEliding, IFeatureManager featureManager, IJournalReaderResultHandler journalReaderResultHandler, IxbeRex.Metrics.IMetricsReporter metricsReporter, IAvailabilityTracker availabilityTracker, out Func<Timer> journalTimerFactory) {
            IJournalReader reader;
            IJournalProcessor processor = new DefaultJournalProcessor(cacheManager, refManager, metadataManager, storageProvider);
            if (options.FailToPropagate == false) {
                var optimizers = CreateOptimizers(performCreateDeleteEliding, featureManager);
                reader = new JournalReader(journal, optimizers, processor, featureManager, metricsReporter, availabilityTracker, journalReaderResultHandler);
            }
            else {
                reader = new FailingJournalReader(journal, journalReaderResultHandler, metricsReporter, options.FailureReason);
            }
            int readerPeriodSec = options.ReaderPeriodSec;
            if (readerPeriodSec > 0) {
                // Each call creates a new timer whose first tick and interval both equal the
                // period; for example, 30 seconds gives 30000 ms for each. Every tick runs ReadAll
                // on the reader built above.
                journalTimerFactory = () => {
                    int milliseconds = readerPeriodSec * 1000;
                    LOG.Info("Starting journal reading with a period of " + readerPeriodSec + " sec");
                    return new Timer(state => {
                        using (Profiler.Measure(null, null, null, null, null, null, null, null, null, null,
                                                null, null, null, null, null, null, null, null, null, null,
                                                "JournalReader.Timeout")) {
                            reader.ReadAll();
                        }
                    }, null, milliseconds, milliseconds);
                };
            }
            else {
                // With a zero or negative period the factory returns a timer with an empty
                // callback, and the single-argument Timer constructor schedules no tick.
                journalTimerFactory = () => { return new Timer(arg => { }); };
            }

            return reader;
        }

        public static void ProcessRemainingJournalMessages(IJournalReader journalReader,
                                                JournalChangeReferenceManager journalChangeRefManager,
                                                IReferenceManager<long> refManager,
                                                IMetadataManager metadataManager,
                                                IFileRecoverManager fileRecoverManager,
                                                IJournal journal,
                                                ICacheManager cacheManager,
                                                bool performCreateDeleteEliding,
                                                IFeatureManager featureManager,
                                                IxbeRex.Metrics.IMetricsReporter metricsReporter,
                                                IAvailabilityTracker availabilityTracker,
                                                ISystemNotification systemNotification,
                                                RecoveryReason recoveryReason) {
            LOG.Info("Process remaining journal messages");
            // Reference tracking stays disabled through the flush and any recovery; the finally
            // block re-enables it even when recovery throws.
            journalChangeRefManager.DisableReferenceTracking();
            refManager.DisableReferenceTracking();
            try {
                // Flush waits for the journal lock and throws on failure instead of consulting the
                // result handler.
                journalReader.Flush();
            }
            catch (Exception e) {
                // At this point, we would not retry
                LOG.Warn("Processing journal messages using recovery reader", e);
                // An exception from the recovery reader is not caught here and reaches the caller
                // after tracking is re-enabled.
                RecoverRemainingJournalMessages(metadataManager, fileRecoverManager, journal, cacheManager, performCreateDeleteEliding, featureManager, metricsReporter, availabilityTracker, systemNotification, recoveryReason);
            }
            finally {
                journalChangeRefManager.EnableReferenceTracking();
                refManager.EnableReferenceTracking();
            }
        }

        public static void RecoverRemainingJournalMessages(IMetadataManager metadataManager, IFileRecoverManager fileRecoverManager, IJournal journal, ICacheManager cacheManager, bool performCreateDeleteEliding, IFeatureManager featureManager, IxbeRex.Metrics.IMetricsReporter metricsReporter, IAvailabilityTracker availabilityTracker, ISystemNotification systemNotification, RecoveryReason recoveryReason) {
            // The new reader locks the same journal object as the live reader, so the two flushes
            // cannot overlap. NullJournalReaderResultHandler is given as its result handler.
            IJournalReader journalReader = new JournalReader(journal,
                CreateOptimizers(performCreateDeleteEliding, featureManager),
                new RecoveryJournalProcessor(metadataManager, fileRecoverManager, systemNotification, recoveryReason),
                featureManager,
                metricsReporter,
                availabilityTracker,
                NullJournalReaderResultHandler
                    .Instance);
            // The cache is cleared only after this flush returns; if the flush throws, the cache
            // is left as it is.
            journalReader.Flush();

            // Clean the entire file access and directory access cache to make sure we are not
            // working with stale data in the caches.
            cacheManager.Clear();
        }

        /// <summary>
        /// Returns a new list on each call, in the order the reader applies the optimizers;
        /// changing the order changes what later optimizers receive.
        /// </summary>
        internal static IList<Optimizer> CreateOptimizers(bool performCreateDeleteEliding, IFeatureManager featureManager) {
            return new List<Optimizer> {
                new SaveConverter(featureManager),
                new CreateDeleteOptimizer(performCreateDeleteEliding, featureManager),
                new CompactCreatesAndUpdatesOptimizer(featureManager),
                new CompactUpdatesOptimizer(featureManager),
                new Optimizers.CompactUpdatesIntoCreate(),
                new FolderDeleteOptimizer()
            };
        }
    }

}
