/*
 * Evicts cached files that are no longer needed, either in a sweep over metadata entries in
 * PRESENT state or for a single path on request. The sweep runs one pass at a time under a lock.
 * It skips itself when the network is down or when favorite data is over an hour old, and it
 * tolerates SQLite error code 0xa on its read for up to eight hours before letting it escape. A
 * file qualifies when it is a file past the not-accessed cutoff that is neither pinned nor
 * referenced. Eviction truncates it to zero length, or deletes it if it was in RECOVERED state,
 * and then updates its metadata state.
 */
using System;
using System.Collections.Generic;

using RenvaLia.Cache.Model;
using RenvaLia.Reference;
using RenvaLia.Util;

using log4net;

using IxbeRex.Metrics;
using Microsoft.Data.Sqlite;
using IxbeRex.Native;
using IxbeRex.Util;
using IOFile = System.IO.File;

namespace RenvaLia.Cache
{
    public class GarbageCollector
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(GarbageCollector));

        /// <summary>
        /// Prefix for every metric this class records, such as gcCollect.entries and
        /// gcCollect.evicted.
        /// </summary>
        private const string GC_METRIC_PREFIX = "gcCollect";

        /// <summary>
        /// When favorites sync is on, favorite data older than this makes the sweep skip itself.
        /// The field is static but not readonly, so code in the assembly can change it for every
        /// instance.
        /// </summary>
        internal static TimeSpan FAVORITES_INFO_ACCURACY_THRESHOLD = TimeSpan.FromHours(1);

        /// <summary>
        /// Retries only SqliteException, up to 5 times with a delay of 1000 in the strategy's own
        /// unit; the public constructor uses this strategy.
        /// </summary>
        private static readonly RetryStrategy READ_RETRY_STRATEGY =
                new RetryStrategy(RetryDeciders.ForTypes(typeof(SqliteException)), maxRetries: 5, delay: 1000);

        /// <summary>
        /// Start of the current run of read failures with SQLite error code 0xa. It carries over
        /// between sweeps and is cleared by a successful read, by any other SqliteException, or
        /// when MAX_DELAY is reached.
        /// </summary>
        internal Optional<DateTime> firstReadFailure = Optional.Empty<DateTime>();
        /// <summary>
        /// How long a run of 0xa read failures is tolerated before the exception is allowed out of
        /// Collect.
        /// </summary>
        internal static readonly TimeSpan MAX_DELAY = TimeSpan.FromHours(8);

        private readonly IPathConverter converter;
        private readonly IMetadataManager metadataManager;
        private readonly IReferenceManager<long> referenceCountManager;
        private readonly IFavoriteDataManager favoriteDataManager;
        private readonly INativeOperations nativeOperations;
        private readonly IAvailabilityTracker availabilityTracker;
        /// <summary>
        /// Files are eligible only when their time since last access is strictly longer than this.
        /// </summary>
        private readonly TimeSpan nonAccessedTimeToLiveCutoff;
        private readonly RetryStrategy readRetryStrategy;
        private readonly ITimeProvider timeProvider;
        /// <summary>
        /// Guards the sweep only; CollectWithoutDelay does not take it.
        /// </summary>
        private readonly object gcLock = new object();

        /// <summary>
        /// Passes the default retry strategy and the system clock to the internal constructor,
        /// which sets every field.
        /// </summary>
        public GarbageCollector(
            IPathConverter converter,
            IMetadataManager metadata,
            IReferenceManager<long> refManager,
            IFavoriteDataManager favoriteDataManager,
            INativeOperations nativeOperations,
            IAvailabilityTracker availabilityTracker,
            TimeSpan nonAccessedTimeToLiveCutoff) : this(converter, metadata, refManager, favoriteDataManager, nativeOperations,
                    availabilityTracker, nonAccessedTimeToLiveCutoff, READ_RETRY_STRATEGY, DefaultTimeProvider.INSTANCE)
        {
            this.converter = converter;
            this.metadataManager = metadata;
            this.referenceCountManager = refManager;
            this.favoriteDataManager = favoriteDataManager;
            this.nativeOperations = nativeOperations;
            this.availabilityTracker = availabilityTracker;
            this.nonAccessedTimeToLiveCutoff = nonAccessedTimeToLiveCutoff;
        }

        /// <summary>
        /// Takes the retry strategy and the clock explicitly; every time used in the sweep,
        /// including the failure window, comes from timeProvider.
        /// </summary>
        internal GarbageCollector(
            IPathConverter converter,
            IMetadataManager metadata,
            IReferenceManager<long> refManager,
            IFavoriteDataManager favoriteDataManager,
            INativeOperations nativeOperations,
            IAvailabilityTracker availabilityTracker,
            TimeSpan nonAccessedTimeToLiveCutoff,
            RetryStrategy readRetryStrategy,
            ITimeProvider timeProvider)
        {
            this.converter = converter;
            this.metadataManager = metadata;
            this.referenceCountManager = refManager;
            this.favoriteDataManager = favoriteDataManager;
            this.nativeOperations = nativeOperations;
            this.availabilityTracker = availabilityTracker;
            this.nonAccessedTimeToLiveCutoff = nonAccessedTimeToLiveCutoff;
            this.readRetryStrategy = readRetryStrategy;
            this.timeProvider = timeProvider;
        }

        /// <summary>
        /// Goes through the files and folder in the cache and removes ones that are no longer needed.
        /// </summary>
        public void Collect(MetricsReport report, bool blockIfAlreadyRunning = true)
        {
            var lockedForThisThread = false;
            try
            {
                // If another thread holds the lock, a blocking caller waits for that pass to end
                // and then returns without running a second pass, while a non-blocking caller
                // returns at once. Enter sets lockedForThisThread, so finally releases the lock in
                // both the waiting and the running case.
                if (!System.Threading.Monitor.TryEnter(gcLock))
                {
                    // Do not iterate in multiple threads simultaneously
                    if (blockIfAlreadyRunning)
                    {
                        System.Threading.Monitor.Enter(gcLock, ref lockedForThisThread);
                    }
                    return;
                }

                lockedForThisThread = true;
                // The whole sweep is timed under the gcCollect metric name.
                MetricsUtils.Instrument(report, GC_METRIC_PREFIX, () => { Collect(report); }, logOnFailure: false);
            } finally
            {
                if (lockedForThisThread)
                {
                    System.Threading.Monitor.Exit(gcLock);
                }
            }
        }

        private void Collect(MetricsReport report)
        {
            // An unavailable network stops the sweep before any database read.
            if (!availabilityTracker.IsAvailable())
            {
                LOG.Info("Skipping garbage collection as network is not available");
                return;
            }

            TimeSpan intervalSinceLastFavoritesRefresh = favoriteDataManager.IntervalSinceLastFavoritesRefresh();
            // The pin checks below depend on favorite data, so with sync on, the sweep waits until
            // favorites have refreshed within the last hour. With sync off, the age is ignored.
            if (favoriteDataManager.IsFavoritesSyncEnabled && intervalSinceLastFavoritesRefresh > FAVORITES_INFO_ACCURACY_THRESHOLD)
            {
                LOG.Info($"Skipping garbage collection because the favorite information is outdated, intervalSinceLastFavoritesRefresh='{intervalSinceLastFavoritesRefresh}'");
                return;
            }

            // Get all entries in metadata
            ResourceState entryState = ResourceState.PRESENT;
            LOG.Info($"GarbageCollector - Querying the DB for resource entries with state='{entryState}' ...");
            IDictionary<string, ResourceMetadata> presentEntries = null;
            try
            {
                // The read is retried by readRetryStrategy and timed. If an earlier sweep had
                // failed, the time since that first failure is reported as RecoveredAfter, and
                // then the streak is cleared.
                presentEntries = MetricsUtils.Instrument(report, $"{GC_METRIC_PREFIX}.GetAllPresentEntries",
                            () => readRetryStrategy.Call(() => metadataManager.GetEntriesWithState(entryState)), logOnFailure: false);
                firstReadFailure.IfPresent((time) => report.AddDuration($"{GC_METRIC_PREFIX}.RecoveredAfter", timeProvider.UtcNow - time));
                firstReadFailure = Optional.Empty<DateTime>();
            }
            catch (SqliteException e)
            {
                // Only error code 0xa is tolerated; any other SqliteException ends the streak and
                // propagates.
                if (e.SqliteErrorCode != 0xa)
                {
                    firstReadFailure = Optional.Empty<DateTime>();
                    throw;
                }

                // Example: a first 0xa failure at 02:00 stores 02:00 and yields a duration of
                // zero, so the pass is skipped. A failure at 06:00 gives 4 hours and is skipped
                // too. One at 10:00 reaches 8 hours, clears the streak and rethrows, so the next
                // failure starts a new window.
                DateTime currentTime = timeProvider.UtcNow;
                if (!firstReadFailure.HasValue)
                {
                    firstReadFailure = Optional.Of(currentTime);
                }

                TimeSpan duration = currentTime - firstReadFailure.Value;
                if (duration >= MAX_DELAY)
                {
                    firstReadFailure = Optional.Empty<DateTime>();
                    throw;
                }

                report.AddDuration($"{GC_METRIC_PREFIX}.FailingWaitTime", duration);
                LOG.Warn($"GarbageCollector - Skiping iteration, time interval = '{duration}'", e);
                return;
            }

            report.AddCount($"{GC_METRIC_PREFIX}.entries", presentEntries.Count);

            int evictedCount = 0;
            LOG.Info($"GarbageCollector - Iterating over '{presentEntries.Count}' resource entries...");
            foreach (var iterator in presentEntries)
            {
                // Availability is rechecked for each entry, so a sweep that loses the network
                // stops part way through and evicts nothing further.
                if (!availabilityTracker.IsAvailable())
                {
                    LOG.Info("Stopping garbage collection in between as network became unavailable");
                    break;
                }

                string relPath = iterator.Key;
                ResourceMetadata meta = iterator.Value;

                bool isFileMeta = ResourceType.FILE == meta.Type;
                // These checks use the metadata read at the start of the sweep, and EvictFile
                // repeats the state, pin and age checks on that same metadata before it touches
                // the file.
                bool isNotAccessedBeyondTTL = meta.GetNonAccessedTimeSpan() > nonAccessedTimeToLiveCutoff;
                // If file is favorite, no need to check the eviction condition further
                bool isFavorite = favoriteDataManager.IsPinned(meta.Id, relPath, presentEntries);
                // Only files are evicted; folders pass through without a log line. Here pinning is
                // checked against the full entry map, while EvictFile uses the two-argument
                // overload.
                if (isFileMeta && isNotAccessedBeyondTTL && !isFavorite)
                {
                    Optional<long> fileIdOptional = converter.ToFileId(relPath);
                    // A missing or zero file id cannot be used for the reference check, so the
                    // file is skipped.
                    if (!fileIdOptional.HasValue || fileIdOptional.Value == 0)
                    {
                        LOG.Warn("Unable to get the file Id, skipping eviction for path='" + relPath + "'");
                        continue;
                    }

                    // The flag starts true and only the callback clears it, so if
                    // ExecuteUnlessIsReferenced does not run the callback, the file is logged as
                    // referenced and left in place.
                    bool isReferenced = true;
                    referenceCountManager.ExecuteUnlessIsReferenced(fileIdOptional.Value, () =>
                    {
                        // mark as not referenced
                        isReferenced = false;

                        // attempt an eviction
                        if (InstrumentedEvictFile(report, relPath, meta, false))
                        {
                            evictedCount++;
                            // The mount-drive path is reported only after a successful eviction; a
                            // failed eviction is neither counted nor reported.
                            nativeOperations.FileOrFolderUpdated(converter.ToMountDrivePath(relPath));
                        }
                    });

                    if (isReferenced)
                    {
                        LOG.Warn("Unable to evict referenced file, path='" + relPath + "'");
                    }
                }
                else if (isFileMeta)
                {
                    // Logged for files kept because of age or pinning, and shows which check held
                    // them.
                    LOG.Info($"Unable to evict file: ttl='{isNotAccessedBeyondTTL}', pinned='{isFavorite}', path='{relPath}'");
                }
            }
            LOG.Info($"GarbageCollector - Evicted '{evictedCount}' resource entries...");
            report.AddCount($"{GC_METRIC_PREFIX}.evicted", evictedCount);
        }

        /// <summary>
        /// Evicts one file on request, ignoring its last-access time, without the sweep's lock or
        /// network checks. Metadata is looked up inside the callback given to
        /// ExecuteWhenNoLongerReferenced, so it reflects the state when the callback runs. The
        /// eviction result is discarded.
        /// </summary>
        public void CollectWithoutDelay(MetricsReport report, string relativePath)
        {
            Optional<long> fileIdOptional = converter.ToFileId(relativePath);
            if (!fileIdOptional.HasValue || fileIdOptional.Value == 0)
            {
                LOG.Warn("Unable to get the file Id, skipping collection for path='" + relativePath + "'");
                return;
            }

            referenceCountManager.ExecuteWhenNoLongerReferenced(fileIdOptional.Value, () =>
            {
                ResourceMetadata metadata;
                // A path with no metadata is only logged at debug level and left as it is.
                if (!metadataManager.TryGetValue(relativePath, out metadata))
                {
                    LOG.Debug("Trying to evict file that does not have associated metadata: " + relativePath);
                    return;
                }

                InstrumentedEvictFile(report, relativePath, metadata, true);
            });
        }

        /// <summary>
        /// Any exception from the eviction is logged and turned into false, so one bad file
        /// interrupts neither the sweep nor CollectWithoutDelay.
        /// </summary>
        internal bool InstrumentedEvictFile(MetricsReport report, string relativePath, ResourceMetadata fileMetadata, bool ignoreLastAccessedTime)
        {
            try
            {
                return MetricsUtils.Instrument(report, $"{GC_METRIC_PREFIX}.EvictFile",
                        () => EvictFile(relativePath, fileMetadata, ignoreLastAccessedTime), logOnFailure: false);
            }
            catch (Exception e)
            {
                LOG.Warn("GarbageCollector -- Unable to Evict file, path='" + relativePath + "'", e);
                return false;
            }
        }

        private bool EvictFile(string relativePath, ResourceMetadata fileMetadata, bool ignoreLastAccessedTime)
        {

            // Eviction check
            bool isRecovered = fileMetadata.State == ResourceState.RECOVERED;
            // RECOVERED files skip the state and pin checks; any state other than PRESENT blocks
            // eviction.
            if (!isRecovered)
            {
                if (fileMetadata.State != ResourceState.PRESENT)
                {
                    LOG.Info("GarbageCollector - File can not be evicted, path='" + relativePath + "', state=" + fileMetadata.State.ToString());
                    return false;
                }

                // Skip Favorited files and subfiles from eviction
                if (favoriteDataManager.IsPinned(fileMetadata.Id, relativePath))
                {
                    LOG.Info("GarbageCollector - Favorite file can't be evicted, path='" + relativePath + "'");
                    return false;
                }
            }

            TimeSpan nonAccessedTimeSpan = fileMetadata.GetNonAccessedTimeSpan();
            // The age check is strict: with a 7-day cutoff, a file last accessed exactly 7 days
            // ago is kept. CollectWithoutDelay sets ignoreLastAccessedTime, so it evicts
            // regardless of age.
            if (!ignoreLastAccessedTime && nonAccessedTimeSpan <= nonAccessedTimeToLiveCutoff)
            {
                LOG.Info("GarbageCollector - File can not be evicted, path='" + relativePath + "', Non Accessed Elapsed Time: " +
                        nonAccessedTimeSpan.TotalMinutes + " min and " + nonAccessedTimeSpan.Seconds + " sec");
                return false;
            }

            LOG.Info("GarbageCollector - Evicting file, path='" + relativePath + "'");
            var fileInfo = new System.IO.FileInfo(converter.ToFullPath(relativePath));
            // A file missing on disk returns false and leaves its metadata untouched.
            if (!fileInfo.Exists)
            {
                LOG.Info("GarbageCollector - File doesn't exist locally, path='" + relativePath + "'");
                return false;
            }

            // Evict file.
            if (isRecovered)
            {
                // A recovered file is removed outright, and its metadata becomes DELETED.
                LOG.Info("GarbageCollector - Recovered file deleted from path='" + relativePath + "'");
                fileInfo.Delete();
            }
            else
            {
                // A present file is cut to zero bytes but keeps its entry on disk, and its
                // metadata becomes PLACEHOLDER.
                Files.Truncate(fileInfo, 0);
            }
            LOG.Info("GarbageCollector -- Evicted file, path='" + relativePath + "'");
            // Update database
            ResourceState nextState = isRecovered ? ResourceState.DELETED : ResourceState.PLACEHOLDER;
            // The state is written only after the file change and refreshes the last-accessed
            // time; if the truncation or deletion throws, the state stays as it was.
            metadataManager.Update(relativePath, nextState, refreshLastAccessedTime: true);

            return true;
        }
    }
}
