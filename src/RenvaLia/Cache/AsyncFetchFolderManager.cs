/*
 * Brings one cached folder up to date with its remote listing, turning remote folders and
 * documents into local directories, empty files and placeholder metadata entries. AsyncFetchFolder
 * and FetchFolder register one FetchFolderLock per relative path in a static map, so concurrent
 * callers for the same path share one task. The entry is removed when the fetch is skipped, when
 * the skip check throws, or when the fetch ends. FetchFolderWithAsyncCapabilities opens a metadata
 * transaction and first tries a signature comparison that needs only local reconciliation.
 * Otherwise it lists the remote folder page by page, creates placeholders, reconciles what is left
 * over and records the folder state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvaLia.Sync;
using RenvaLia.Sync.Exceptions;
using RenvaLia.Util;
using RenvaLia.Util.Net;
using RenvaLia.FeatureManager.FeatureFetcher;
using RenvaLia.FeatureManager;
using RenvaLia.Cache.Exceptions;
using RenvaLia.Cache.Model;
using log4net;
using RenvaLia.StorageProvider;
using RenvaLia.StorageProvider.Exceptions;
using IxbeRex.Metrics;
using IxbeRex.Util;
using IxbeRex.Native;
using RenvaLia.Reference;
using EvmeLor;

namespace RenvaLia.Cache
{
    /// <summary>
    /// Adds per-path request sharing, signature-based skipping and paged listing on top of
    /// AbstractFetchFolderManager. It relies on inherited members such as metadataManager,
    /// pathConverter, nativeOperations, journalChangeManager, ShouldSkipFolderFetch, WhenOnlyLocal
    /// and the DeleteLocalOutOfSync helpers.
    /// </summary>
    public class AsyncFetchFolderManager : AbstractFetchFolderManager, IAsyncFetchFolderManager
    {
        /// <summary>
        /// Metric names passed to MetricsReport.AddCount. The two skip names count conflicting
        /// entries left alone because a placeholder with the same name was already created during
        /// the same fetch.
        /// </summary>
        public const string FETCH_FOLDER_SKIPPED_AFTER_SIGNATURE_CHECK_METRIC = "FetchFolderSkippedAfterSignatureCheck";
        public const string SKIP_CONFLICT_FOLDER_CLEANUP_METRIC = "SkipConflictFolderCleanup";
        public const string SKIP_CONFLICT_DOCUMENT_CLEANUP_METRIC = "SkipConflictDocumentCleanup";

        /// <summary>
        /// ReconcileLocalCacheWithRemoteContent builds this name as a literal plus the parent
        /// folder's state, for example ResourceStateOnMissingCacheOrMetadata.PLACEHOLDER.
        /// </summary>
        public const string RESOURCE_STATE_ON_MISSING_CACHE_OR_METADATA_METRIC = "ResourceStateOnMissingCacheOrMetadata";

        /// <summary>
        /// Counts reported by PerformLocalReconciliation when it rebuilds placeholders for metadata
        /// whose file or directory is gone: per document, per folder, and their sum.
        /// </summary>
        public const string LOCAL_MISSING_CACHE_ERROR_DOCUMENT_METRIC = "local.missingCacheError.document";
        public const string LOCAL_MISSING_CACHE_ERROR_FOLDER_METRIC = "local.missingCacheError.folder";
        public const string LOCAL_MISSING_CACHE_ERROR_METRIC = "local.missingCacheError";

        private static readonly ILog LOG = LogManager.GetLogger(typeof(AsyncFetchFolderManager));

        /// <summary>
        /// Static, so every instance shares it: it holds one entry per relative path while a fetch
        /// for that path is pending. Keys use the default ordinal string comparison, so paths that
        /// differ only in letter case get separate entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, FetchFolderLock> folderFetchInProgress =
            new ConcurrentDictionary<string, FetchFolderLock>();

        private readonly IStorageProvider storageProvider;

        private readonly LockManager lockManager;

        private readonly IFeatureManager featureManager;

        private readonly PathValidator pathValidator;

        private readonly IMetricsReporter metricsReporter;

        private readonly RetryStrategy readRetryStrategy;

        private readonly ITimeProvider timeProvider;

        /// <summary>
        /// Limits remote page requests on the async path only, and only while the
        /// ThrottleAsynFolderFetch feature is on. Any exception from Take is turned into a
        /// SelfThrottlingException.
        /// </summary>
        private readonly IThrottleManager asyncFetchThrottleManager;

        /// <summary>
        /// How long asyncFetchThrottleManager.Take may wait before each async page request.
        /// </summary>
        private readonly TimeSpan HalfSecondThrottleTakeTimeout = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Passes the time-to-live, metadata, recovery, path, native and reference managers to the
        /// base class. Keeps the storage, lock, feature, validation, metrics, retry, clock and
        /// throttle dependencies for the fetch logic in this class.
        /// </summary>
        public AsyncFetchFolderManager(TimeSpan folderMetadataTimeToLive,
                                       IMetadataManager metadataManager,
                                       IStorageProvider storageProvider,
                                       LockManager lockManager,
                                       IReferenceManager<long> referenceCountManager, 
                                       IJournalChangeReferenceManager journalChangeManager,
                                       IFileRecoverManager fileRecoverManager,
                                       IFeatureManager featureManager,
                                       IPathConverter pathConverter, 
                                       PathValidator pathValidator,
                                       IMetricsReporter metricsReporter,
                                       RetryStrategy readRetryStrategy,
                                       INativeOperations nativeOperations,
                                       ITimeProvider timeProvider,
                                       IThrottleManager asyncFetchThrottleManager)
            : base(folderMetadataTimeToLive, metadataManager, fileRecoverManager, pathConverter, nativeOperations, referenceCountManager, journalChangeManager)
        {
            this.storageProvider = storageProvider;
            this.lockManager = lockManager;
            this.featureManager = featureManager;
            this.pathValidator = pathValidator;
            this.metricsReporter = metricsReporter;
            this.readRetryStrategy = readRetryStrategy;
            this.timeProvider = timeProvider;
            this.asyncFetchThrottleManager = asyncFetchThrottleManager;
        }

        /// <summary>
        /// Returns the shared task for relativePath. GetOrAdd runs its factory only when no entry
        /// exists, so fetchInProgress stays true for a caller that joins a pending fetch, and that
        /// join is logged and counted. Under contention ConcurrentDictionary may run the factory
        /// more than once, but only one lock is stored and handed to every caller. A fetch started
        /// here passes asynchronously=true and forceFetch=false.
        /// </summary>
        public virtual Task AsyncFetchFolder(string relativePath,
                                             MetricsReport metricsReport,
                                             bool useSyncFetchForPlaceholder)
        {
            // Cleared only inside the factory, that is, only for the caller that found no entry
            // for the path.
            bool fetchInProgress = true;
            const bool asynchronously = true;
            const bool forceFetch = false;

            // The stored closure captures the metricsReport of the caller whose factory was
            // stored. The fetch's own timings go to that report, and joining callers only get the
            // skip count in theirs.
            FetchFolderLock @lock = folderFetchInProgress.GetOrAdd(relativePath, path =>
            {
                fetchInProgress = false;
                return new FetchFolderLock(() => MetricsUtils.Instrument(metricsReport, "FetchFolder.local", () => FetchFolderWithAsyncCapabilities(path, asynchronously, useSyncFetchForPlaceholder, forceFetch, metricsReport)));
            });
            if (fetchInProgress)
            {
                LOG.Info("Skipping folder fetch since another fetch is in progress for path: " + relativePath);
                metricsReport.AddCount("FetchInProgress.Skip.local", 1);
                // A joining caller gets the same task as the starter, so it sees the same result
                // or the same exception.
                return @lock.FetchFolderTask;
            }
            return @lock.FetchFolderTask;
        }

        /// <summary>
        /// Synchronous entry point that uses the same per-path map, so it can join a fetch started
        /// by AsyncFetchFolder and then block until that fetch ends, whatever mode it runs in. A
        /// fetch started here passes asynchronously=false. FetchFolderWithAsyncCapabilities then
        /// does the work inline and returns an already completed task.
        /// </summary>
        public override Optional<Folder> FetchFolder(string relativePath, MetricsReport metricsReport, bool forceFetch = false)
        {
            bool fetchInProgress = true;
            const bool asynchronously = false;
            const bool useSyncFetchForPlaceholder = true;

            FetchFolderLock @lock = folderFetchInProgress.GetOrAdd(relativePath, path =>
            {
                fetchInProgress = false;
                return new FetchFolderLock(() => MetricsUtils.Instrument(metricsReport, "FetchFolder.local", () => FetchFolderWithAsyncCapabilities(path, asynchronously, useSyncFetchForPlaceholder, forceFetch, metricsReport)));
            });
            if (fetchInProgress)
            {
                metricsReport.AddCount("FetchInProgress.Wait.local", 1);
                // Wait and Result rethrow a failed fetch wrapped in an AggregateException.
                @lock.FetchFolderTask.Wait();
            }
            return @lock.FetchFolderTask.Result;
        }

        /// <summary>
        /// Decides whether and how to fetch. On a skip it returns the skip result at once.
        /// Otherwise it runs FetchFolderInTransaction either as a thread-pool task or inline,
        /// wrapped in a completed Task. It removes the path's map entry in three places: on a skip,
        /// when the skip check throws, and in the local function's finally.
        /// </summary>
        private Task<Optional<Folder>> FetchFolderWithAsyncCapabilities(string relativePath, bool async,
            bool useSyncFetchForPlaceholder, bool forceFetch, MetricsReport report)
        {
            ResourceMetadata metadata;
            string remoteFolderSignature = string.Empty;
            Optional<Folder> resultForSkippedFetch;
            
            try
            {
                // ShouldSkipFolderFetch also returns the folder metadata used below. On a skip the
                // entry is removed first, so the next caller for the path starts a fresh fetch
                // instead of joining this one.
                if (ShouldSkipFolderFetch(relativePath, forceFetch, report, out metadata, out resultForSkippedFetch, !async))
                {
                    FetchFolderLock lockObj;
                    folderFetchInProgress.TryRemove(relativePath, out lockObj);

                    return Task.FromResult(resultForSkippedFetch);
                }
            }
            catch
            {
                // If this removal were left out, a throwing skip check would keep the path
                // registered, and later callers would keep joining the failed task.
                FetchFolderLock lockObj;
                folderFetchInProgress.TryRemove(relativePath, out lockObj);
                throw;
            }

            // Example: AsyncFetchFolder with useSyncFetchForPlaceholder=true on a PLACEHOLDER
            // folder gives true && (false || false) = false, so the folder is listed
            // synchronously. The same call on a PRESENT folder runs asynchronously. FetchFolder
            // always passes async=false, so its fetches are never asynchronous.
            bool fetchAsynchronously = async && (!useSyncFetchForPlaceholder || metadata.State != ResourceState.PLACEHOLDER);
            
            report.AddCount("FetchFolder.Async", fetchAsynchronously ? 1 : 0);
            
            // Entries per remote page. Only ListFolderPage on the async path uses it; the
            // synchronous path calls ListFolder once for the whole folder.
            int fetchFolderPageSize = 999;

            // Read on the calling thread so that the log line inside the pool task can name the
            // thread that scheduled it.
            int threadId = Thread.CurrentThread.ManagedThreadId;

            // Runs the whole fetch inside one metadata transaction. If the remote folder is
            // unchanged, only the local children are reconciled and the cached listing is
            // returned. Any exception thrown in that shortcut is logged, and the full paginated
            // fetch then runs in the same transaction. The finally removes the map entry whether
            // the fetch returns or throws.
            Optional<Folder> FetchFolderInTransaction(int pageSize, bool asynchronously)
            {
                try
                {
                    using (IMetadataManagerTransaction transaction = BeginTransaction())
                    {
                        try
                        {
                            // Also fills remoteFolderSignature, which is stored with the folder
                            // state on both the shortcut path and the full-fetch path.
                            if (!IsWorkDocsFolderUpdated(metadata, out remoteFolderSignature))
                            {
                                // Throws ResourceMetadataNotFoundException for an unreferenced
                                // local child without active metadata. That exception lands in the
                                // catch below and forces the full fetch.
                                PerformLocalReconciliation(relativePath, transaction, report, out double totalCacheUpdates);
                                // Example: two rebuilt placeholders give totalCacheUpdates=2, so
                                // an async fetch invalidates the mount path. With 0, or on the
                                // synchronous path, nothing is invalidated here.
                                if (asynchronously && totalCacheUpdates > 0)
                                {
                                    nativeOperations.InvalidateFolderPath(pathConverter.ToMountDrivePath(relativePath));
                                }
                                UpdateFolderState(transaction, relativePath, metadata, ResourceState.PRESENT, remoteFolderSignature);
                                transaction.Commit();
                                LOG.Info("WorkDocs remote folder is not updated for path: ." + relativePath + ". It has the same signature: " + remoteFolderSignature + ". Returning after local reconciliation");
                                report.AddCount(FETCH_FOLDER_SKIPPED_AFTER_SIGNATURE_CHECK_METRIC, 1);
                                // Builds the result from the local cache, not from a remote
                                // listing.
                                return GetCacheFolderContents(relativePath, !async);
                            }
                        }
                        catch (Exception e)
                        {
                            LOG.Error("Error occurred while performing local reconciliation. Continuing with fetch folder", e);
                        }

                        // Reached when the feature is off, the signature differs, the signature
                        // check failed, or the shortcut threw.
                        Optional<Folder> result = FetchFolderEntirelyWithPagination(transaction, relativePath, metadata, pageSize, asynchronously, remoteFolderSignature, report);
                        transaction.Commit();
                        return result;
                    }
                }
                finally
                {
                    // Runs after the commit or after any exception, so a failed fetch never leaves
                    // the path registered. A caller that arrives after this point starts a new
                    // fetch.
                    FetchFolderLock removedLock;
                    folderFetchInProgress.TryRemove(relativePath, out removedLock);
                    LOG.Debug(string.Format("Fetching folder COMPLETED: async='{0}', path='{1}'", asynchronously, relativePath));
                }
            }

            if (fetchAsynchronously)
            {
                // Async fetches of never-fetched folders use 250-entry pages, so each per-page
                // commit and invalidation in PaginatedFetchFolder covers fewer entries.
                if (metadata.State == ResourceState.PLACEHOLDER)
                {
                    fetchFolderPageSize = 250;
                }

                Func<Optional<Folder>> action = () =>
                {
                    LOG.Debug(string.Format("Fetching folder: parent='[thread{0}]', async='true', path='{1}'", threadId, relativePath));
                    return FetchFolderInTransaction(fetchFolderPageSize, true);
                };
                // Task.Run moves the fetch onto the thread pool. The returned task completes only
                // after the final commit and the map-entry removal.
                return Task.Run(() => MetricsUtils.Instrument(report, "AsyncListFolder.local", action));
            }
            
            // The synchronous fetch runs while this argument is evaluated, before any task exists,
            // so its exceptions leave this method directly rather than through a task.
            return Task.FromResult(MetricsUtils.Instrument(report, "SyncListFolder.local", () =>
            {
                LOG.Debug(string.Format("Fetching folder: parent='[thread{0}]',, async='false' path='{1}'", threadId, relativePath));
                return FetchFolderInTransaction(fetchFolderPageSize, false);
            }));
        }

        /// <summary>
        /// Returns true, meaning run the full fetch, in every case except one: the
        /// CheckSignatureDuringFetchFolder feature is on, the folder is PRESENT, and its non-blank
        /// SignatureAfterFolderFetch equals the remote signature. Example: stored S1, remote S1 and
        /// state PRESENT give false. Stored S1 with remote S2, a blank stored value, or a
        /// PLACEHOLDER folder all give true.
        /// </summary>
        private bool IsWorkDocsFolderUpdated(ResourceMetadata metadata, out string remoteFolderSignature)
        {
            remoteFolderSignature = string.Empty;
            if (!featureManager.IsFeatureEnabled(FeatureName.CheckSignatureDuringFetchFolder))
            {
                return true;
            }

            string signatureFromFolderMetadata = string.Empty;
            
            // When RunSafely yields no value, ValueOrDefault(true) treats the folder as updated,
            // so a failed check falls back to the full fetch.
            bool response = Functions.RunSafely(() =>
            {
                // Fetching signature from Folder metadata is more lightweight than doing list folder with pagination.
                // If the signature is same, we can safely return
                // If the signature is not present and state is Placeholder, we will continue with complete fetch flow for now
                LocalFolderMetadata folderMetadata = storageProvider.FetchFolderMetadata(metadata.Id);
                // A missing remote signature becomes an empty string. That never equals a
                // non-blank stored signature, so the check then reports an update.
                signatureFromFolderMetadata = folderMetadata.Signature.ValueOrDefault(string.Empty);

                // Ideally this condition should not happen
                if (metadata.State != ResourceState.PRESENT || string.IsNullOrWhiteSpace(metadata.SignatureAfterFolderFetch))
                {
                    return true;
                }

                if (!string.Equals(metadata.SignatureAfterFolderFetch, signatureFromFolderMetadata))
                {
                    return true; // WorkDocs folder is updated as the signature is different.
                }

                return false; // Signature is same as what is stored in local cache
            }, true).ValueOrDefault(true);

            // Handed back even when the result is true, so the full fetch can store the signature
            // it saw before listing. It stays empty when the feature is off or the metadata call
            // failed before assignment.
            remoteFolderSignature = signatureFromFolderMetadata;
            return response;
        }

        /// <summary>
        /// Lists the remote folder, then applies the listing to the cache. If listing gives up
        /// because the server is unreachable or the access token is invalid, the folder is set back
        /// to PLACEHOLDER with a null signature and an empty Optional is returned. Otherwise the
        /// folder becomes PRESENT with the signature read before listing.
        /// </summary>
        private Optional<Folder> FetchFolderEntirelyWithPagination(IMetadataManagerTransaction transaction, string relativePath, ResourceMetadata metadata,
            int pageSize, bool async, string remoteFolderSignature, MetricsReport report)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(ToFullPath(relativePath));

            // Taken before any page is requested. It is passed to ClearPlaceholders and to the
            // deletion of local-only children.
            DateTime fetchStarted = timeProvider.UtcNow;
            if (!PaginatedFetchFolder(transaction, relativePath, pageSize, async, fetchStarted, dirInfo, metadata,
                report,
                out List<LocalFolderMetadata> allFolders,
                out List<FileMetadata> allDocuments,
                out List<LocalFolderMetadata> conflictingFolders,
                out List<FileMetadata> conflictingDocuments,
                out ISet<string> createdFolderPlaceholdersSet,
                out ISet<string> createdDocumentPlaceholdersSet))
            {
                if (async)
                {
                    nativeOperations.InvalidateFolderPath(pathConverter.ToMountDrivePath(relativePath));
                }
                UpdateFolderState(transaction, relativePath, metadata, ResourceState.PLACEHOLDER, null);
                return Optional.empty<Folder>();
            }

            ReconcileLocalCacheWithRemoteContent(transaction, relativePath, fetchStarted, dirInfo, report, allFolders, allDocuments, conflictingFolders, conflictingDocuments, createdFolderPlaceholdersSet, createdDocumentPlaceholdersSet, metadata);

            UpdateFolderState(transaction, relativePath, metadata, ResourceState.PRESENT, remoteFolderSignature);

            if (async)
            {
                nativeOperations.InvalidateFolderPath(pathConverter.ToMountDrivePath(relativePath));
            }

            // The names cover every listed remote entry, including ones skipped for invalid names
            // or treated as conflicting.
            return Optional.of(new Folder(relativePath, allFolders.ConvertAll(d => d.Name),
                allDocuments.ConvertAll(f => f.Name)));
        }

        /// <summary>
        /// Lists the remote folder and, for each page, creates placeholders for entries that are
        /// neither conflicting nor invalid. It returns false only after NoServerConnectionException
        /// or InvalidAccessTokenException, once ClearPlaceholders has run; any other exception is
        /// logged and rethrown. On return the out values hold every listed entry, the entries that
        /// could not get a placeholder, and the names that did.
        /// </summary>
        private bool PaginatedFetchFolder(IMetadataManagerTransaction transaction, string relativePath, int pageSize, bool async, DateTime fetchStarted, DirectoryInfo dirInfo,
            ResourceMetadata metadata, MetricsReport report,
            out List<LocalFolderMetadata> allFolders, out List<FileMetadata> allDocuments,
            out List<LocalFolderMetadata> conflictingFolders, out List<FileMetadata> conflictingDocuments,
            out ISet<string> createdFolderPlaceholdersSet, out ISet<string> createdDocumentPlaceholdersSet)
        {
            var localResourceIdToNameMap = PrepareLocalResourceIdToNameMap(transaction, relativePath, dirInfo, async, report);

            allFolders = new List<LocalFolderMetadata>();
            allDocuments = new List<FileMetadata>();
            // Lambdas cannot capture out parameters, so each out value is also held in a local
            // that the ForEach callbacks below write into.
            List<LocalFolderMetadata> internalConflictingFolders = conflictingFolders = new List<LocalFolderMetadata>();
            List<FileMetadata> internalConflictingDocuments = conflictingDocuments = new List<FileMetadata>();
            ISet<string> internalCreatedFolderPlaceholdersSet = createdFolderPlaceholdersSet = new HashSet<string>();
            ISet<string> internalCreatedDocumentsPlaceholdersSet = createdDocumentPlaceholdersSet = new HashSet<string>();

            // null for the first request. The loop ends when a call returns a null token, and the
            // synchronous branch always returns null, so it runs exactly once.
            string nextPageToken = null;
            do
            {
                // New for each page. The out arguments inside the lambda replace them, and they
                // are added to the totals only after the call returns without throwing.
                var folders = new List<LocalFolderMetadata>();
                var documents = new List<FileMetadata>();

                try
                {
                    // A retried call reuses the same nextPageToken, because the variable is
                    // assigned only from a returned value.
                    readRetryStrategy.Call(() =>
                    {
                        nextPageToken = MetricsUtils.Instrument(report, (async ? "Async" : "Sync") + "ListFolder.remote",
                            () =>
                            {
                                if (async)
                                {
                                    if (featureManager.IsFeatureEnabled(FeatureName.ThrottleAsynFolderFetch))
                                    {
                                        try
                                        {
                                            // A timeout or any other failure here is counted as
                                            // AsynFolderFetchThrottled and raised as
                                            // SelfThrottlingException. If it escapes
                                            // readRetryStrategy, the generic catch below rethrows
                                            // it.
                                            asyncFetchThrottleManager.Take(HalfSecondThrottleTakeTimeout);
                                        }
                                        catch (Exception exception)
                                        {
                                            LOG.Error("Async folder fetch locally throttled", exception);
                                            report.AddCount("AsynFolderFetchThrottled", 1);
                                            throw new SelfThrottlingException(exception);
                                        }
                                    }

                                    return storageProvider.ListFolderPage(metadata.Id, pageSize, nextPageToken,
                                        out folders, out documents);
                                }

                                // Fetches the whole listing in one call. Returning null ends the
                                // do-while after this single pass.
                                storageProvider.ListFolder(metadata.Id, out folders, out documents);
                                return null;
                            });
                    }, OnRetriesExhaustedThrow.RETURN_DEFAULT);
                    allFolders.AddRange(folders);
                    allDocuments.AddRange(documents);
                }
                catch (NoServerConnectionException)
                {
                    // Connectivity and authentication failures both clear placeholders and return
                    // false, so the caller marks the folder PLACEHOLDER instead of failing the
                    // fetch.
                    LOG.Debug("Fetching folder failed (server is unavailable): path='" + relativePath + "'");
                    ClearPlaceholders(transaction, relativePath, dirInfo, fetchStarted);
                    return false;
                }
                catch (InvalidAccessTokenException)
                {
                    LOG.Debug("Fetching folder failed (customer is not authenticated): path='" + relativePath + "'");
                    ClearPlaceholders(transaction, relativePath, dirInfo, fetchStarted);
                    return false;
                }
                catch (Exception e)
                {
                    // Every other failure propagates to FetchFolderInTransaction and fails the
                    // fetch.
                    LOG.Debug("Fetching folder failed: id='" + metadata.Id + "', path='" + relativePath + "'", e);
                    throw;
                }

                // For each remote folder: a known id under a different local name is a conflict. A
                // name rejected by ValidateDirectory is skipped and lands in neither the conflict
                // list nor the created set. Otherwise CreateFolderPlaceholder decides, and false
                // means the name is already taken by something else.
                MetricsUtils.Instrument(report, (async ? "Async" : "Sync") + "CreateFolderPlaceholders.local",
                    () => folders.ForEach(folder =>
                    {
                        if (IsLocalConflictingResourcePresent(folder.Name, folder.Id,
                            localResourceIdToNameMap))
                        {
                            LOG.Info("Marking folder as conflicting with name: " + folder.Name + " and id: " +
                                        folder.Id + " as local name is: " +
                                        localResourceIdToNameMap[folder.Id]);
                            internalConflictingFolders.Add(folder);
                        }
                        else
                        {
                            string folderPath = Path.Combine(relativePath, folder.Name);
                            string mountDrivePath = pathConverter.ToMountDrivePath(folderPath);
                            try
                            {
                                pathValidator.ValidateDirectory(mountDrivePath);
                            }
                            catch (Exception e)
                            {
                                LOG.Warn("Skipping invalid folder name: path='" + relativePath + "'", e);
                                return;
                            }

                            if (!CreateFolderPlaceholder(transaction, folderPath, folder))
                            {
                                internalConflictingFolders.Add(folder);
                            }
                            else
                            {
                                internalCreatedFolderPlaceholdersSet.Add(folder.Name);
                            }
                        }
                    }));

                // Same rules as for folders, except that names go through Validate instead of
                // ValidateDirectory.
                MetricsUtils.Instrument(report, (async ? "Async" : "Sync") + "CreateFilePlaceholders.local",
                    () => documents.ForEach(document =>
                    {
                        if (IsLocalConflictingResourcePresent(document.Name, document.Id,
                            localResourceIdToNameMap))
                        {
                            LOG.Info("Marking folder as conflicting with name: " + document.Name +
                                        " and id: " + document.Id + " as local name is: " +
                                        localResourceIdToNameMap[document.Id]);
                            internalConflictingDocuments.Add(document);
                        }
                        else
                        {
                            string documentPath = Path.Combine(relativePath, document.Name);
                            string mountDrivePath = pathConverter.ToMountDrivePath(documentPath);
                            try
                            {
                                pathValidator.Validate(mountDrivePath);
                            }
                            catch (Exception e)
                            {
                                LOG.Warn("Skipping invalid document name: path='" + documentPath + "'", e);
                                return;
                            }

                            if (!CreateFilePlaceholder(transaction, documentPath, document))
                            {
                                internalConflictingDocuments.Add(document);
                            }
                            else
                            {
                                internalCreatedDocumentsPlaceholdersSet.Add(document.Name);
                            }

                            // Runs for every valid, non-conflicting document, whether or not a
                            // placeholder was created or updated.
                            lockManager.Update(document.Id, document.LockData);
                        }
                    }));

                // Async fetches commit after every page and invalidate the mount path, so entries
                // already listed can appear before the last page arrives. The final commit still
                // happens in FetchFolderInTransaction.
                if (async)
                {
                    transaction.Commit();
                    nativeOperations.InvalidateFolderPath(pathConverter.ToMountDrivePath(relativePath));
                }
            } while (nextPageToken != null);

            return true;
        }

        /// <summary>
        /// True only when the remote id is in the local map under a different name. Example: with
        /// map {D1: "Plan"}, remote (D1, "Plan v2") gives true, while (D1, "Plan") or (D9, "Plan")
        /// gives false. The comparison is ordinal and case-sensitive, so a change of letter case
        /// alone counts as a conflict.
        /// </summary>
        private bool IsLocalConflictingResourcePresent(string remoteResourceName, string remoteResourceId, IDictionary<string, string> localResourceIdToNameMap)
        {
            // check helps to identify case where local name and remote name is same but the id is different. Present in cases where the 
            // other device deletes and created a new folder
            return localResourceIdToNameMap.TryGetValue(remoteResourceId, out string localResourceName) &&  !remoteResourceName.Equals(localResourceName);
        }

        /// <summary>
        /// Maps metadata id to local child name for the folder's current directories and files.
        /// Returns an empty map when SkipFetchingConflictingResources is off or when building the
        /// map throws. An empty map makes IsLocalConflictingResourcePresent false for every remote
        /// entry.
        /// </summary>
        private IDictionary<string, string> PrepareLocalResourceIdToNameMap(IMetadataManagerTransaction transaction, string relativePath, DirectoryInfo dirInfo, bool async, MetricsReport report)
        {
            if (!featureManager.IsFeatureEnabled(FeatureName.SkipFetchingConflictingResources))
            {
                return new Dictionary<string, string>();
            }

            try
            {
                IDictionary<string, string> resourceIdToNameMap = null;
                MetricsUtils.Instrument(report, (async ? "Async" : "Sync") + "PrepareLocalResourceNameToIdMap", () =>
                {
                    // Directories and files are mapped separately, then combined with
                    // Collections.Merge.
                    PrepareLocalResourceIdToNameMap(transaction, relativePath, dirInfo.GetDirectories(), out var folderIdToNameMap);
                    PrepareLocalResourceIdToNameMap(transaction, relativePath, dirInfo.GetFiles(), out var documentIdToNameMap);

                    resourceIdToNameMap = Collections.Merge(folderIdToNameMap, documentIdToNameMap);
                });
                return resourceIdToNameMap;
            }
            catch (Exception e)
            {
                LOG.Error("Error occurred while preparing resource id to name map. Returning empty map", e);
                return new Dictionary<string, string>();
            }

        }

        /// <summary>
        /// Maps only children whose path has metadata with a non-blank Id, whatever its state,
        /// DELETED included. Dictionary.Add throws on a repeated Id, and the caller's catch turns
        /// that into an empty map.
        /// </summary>
        private void PrepareLocalResourceIdToNameMap(IMetadataManagerTransaction transaction, string relativePath, FileSystemInfo[] children, out IDictionary<string, string> resourceIdToNameMap)
        {
            resourceIdToNameMap = new Dictionary<string, string>();
            foreach (FileSystemInfo info in children)
            {
                string resourceRelativePath = Path.Combine(relativePath, info.Name);
                if (transaction.TryGetValue(resourceRelativePath, out ResourceMetadata metadata) &&
                    !string.IsNullOrWhiteSpace(metadata.Id))
                {
                    resourceIdToNameMap.Add(metadata.Id, info.Name);
                }
            }
        }

        /// <summary>
        /// Returns false only when the name is held locally by a directory or metadata that is not
        /// this same remote folder. True covers a new placeholder, an existing matching folder, an
        /// updated placeholder, and a file that holds the name. Metadata in DELETED or IGNORED
        /// state counts as absent.
        /// </summary>
        private bool CreateFolderPlaceholder(IMetadataManagerTransaction transaction, string relativePath, LocalFolderMetadata folder)
        {
            using (Profiler.Measure("relativePath", relativePath))
            {
                string fullPath = ToFullPath(relativePath);
                // A file with the same name returns true, so the name goes into the created set
                // and is not treated as conflicting, even though no directory is made.
                if (File.Exists(fullPath))
                {
                    LOG.Warn("CreateFolderPlaceholder - Unable to create folder (file by that name already exists): path='" + relativePath + "'");
                    return true;
                }

                bool exists = Directory.Exists(fullPath);

                bool metadataExists = transaction.TryGetValue(relativePath, out ResourceMetadata metadata) && !ResourceState.DELETED.Equals(metadata.State)
                    && !ResourceState.IGNORED.Equals(metadata.State);

                // Same remote folder already cached. Only a PLACEHOLDER entry is refreshed; a
                // fetched folder's entry is left unchanged.
                if (exists && metadataExists && metadata.Type == ResourceType.FOLDER && Equals(metadata.Id, folder.Id))
                {
                    bool isPlaceHolder()
                    {
                        return metadata.State == ResourceState.PLACEHOLDER;
                    }

                    // Remote dates are converted to UTC and compared through
                    // EqualsToMillisPrecision. The signature counts only when the remote folder
                    // has one.
                    bool hasChanged()
                    {
                        return
                        !DateTimeTicksPrecisionComparison.EqualsToMillisPrecision(folder.LastUpdatedDate.ToUniversalTime(), metadata.LastUpdatedDate)
                        || !DateTimeTicksPrecisionComparison.EqualsToMillisPrecision(folder.CreatedDate.ToUniversalTime(), metadata.CreatedDate)
                        || ((folder.Signature.HasValue) && (!Equals(folder.Signature, metadata.CachedSignature)));
                    }

                    if (isPlaceHolder() && hasChanged())
                    {
                        LOG.Info($"CreateFolderPlaceholder - Updating placeholder folder metadata: path='{relativePath}'");
                        // Copies the existing entry and replaces only its dates and cached
                        // signature, keeping its state and other fields. When the remote signature
                        // is absent, the old one is kept.
                        ResourceMetadata.Builder metadataBuilder = metadata.CopyBuilder()
                        .SetCreatedDate(DateTime.SpecifyKind(folder.CreatedDate.ToUniversalTime(), DateTimeKind.Utc))
                        .SetLastUpdatedDate(DateTime.SpecifyKind(folder.LastUpdatedDate.ToUniversalTime(), DateTimeKind.Utc))
                        .SetCachedSignature(folder.Signature.ValueOrDefault(metadata.CachedSignature));
                        transaction.Put(relativePath, metadataBuilder.Build());
                    }
                    else
                    {
                        LOG.Info("CreateFilePlaceholder - Cache and folder metadata found: path='" + relativePath + "'");
                    }
                    return true;
                }

                // A directory with no matching metadata, or with metadata for another id or type,
                // makes this a conflict.
                if (exists)
                {
                    LOG.Warn("CreateFolderPlaceholder - Unable to create folder (folder by that name already exists): path='" + relativePath + "'");
                    return false;
                }

                if (metadataExists)
                {
                    LOG.Warn("CreateFolderPlaceholder - Unable to create folder (metadata already exists): path='" + relativePath + "'");
                    return false;
                }

                using (Profiler.Measure("folderFullPath", fullPath, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, "CreateFolderPlaceholder.CreateDirectory"))
                    Directory.CreateDirectory(fullPath);

                // New entry: UTC dates, FOLDER type, PLACEHOLDER state, and a null cached
                // signature when the remote folder has none.
                ResourceMetadata.Builder newMetadata = new ResourceMetadata.Builder(timeProvider)
                    .SetId(folder.Id)
                    .SetCreatedDate(DateTime.SpecifyKind(folder.CreatedDate.ToUniversalTime(), DateTimeKind.Utc))
                    .SetLastUpdatedDate(DateTime.SpecifyKind(folder.LastUpdatedDate.ToUniversalTime(), DateTimeKind.Utc))
                    .SetType(ResourceType.FOLDER)
                    .SetState(ResourceState.PLACEHOLDER)
                    .SetCachedSignature(folder.Signature.ValueOrDefault(null));

                transaction.Put(relativePath, newMetadata.Build());

                LOG.Info("CreateFolderPlaceholder - Created folder placeholder: path='" + relativePath + "'");
                return true;
            }
        }

        /// <summary>
        /// Same contract as CreateFolderPlaceholder for documents, with two differences: DELETED or
        /// RECOVERED metadata counts as absent, and an existing directory of that name returns true
        /// without creating anything.
        /// </summary>
        private bool CreateFilePlaceholder(IMetadataManagerTransaction transaction, string relativePath, FileMetadata file)
        {
            using (Profiler.Measure("relativePath", relativePath))
            {
                string fullPath = ToFullPath(relativePath);
                if (Directory.Exists(fullPath))
                {
                    LOG.Warn("CreateFilePlaceholder - Unable to create file (folder by that name already exists): path='" + relativePath + "'");
                    return true;
                }

                // Built up front because it is used both to overwrite a changed placeholder entry
                // and to record a new file.
                ResourceMetadata.Builder newMetadata = new ResourceMetadata.Builder(timeProvider)
                    .SetId(file.Id)
                    .SetCreatedDate(DateTime.SpecifyKind(file.CreatedDate.ToUniversalTime(), DateTimeKind.Utc))
                    .SetLastUpdatedDate(DateTime.SpecifyKind(file.LastUpdatedDate.ToUniversalTime(), DateTimeKind.Utc))
                    .SetType(ResourceType.FILE)
                    .SetState(ResourceState.PLACEHOLDER)
                    .SetSize(file.Size)
                    .SetCachedSignature(file.Signature);

                bool exists = File.Exists(fullPath);

                bool metadataExists = transaction.TryGetValue(relativePath, out ResourceMetadata metadata) && !ResourceState.DELETED.Equals(metadata.State)
                    && !ResourceState.RECOVERED.Equals(metadata.State);

                if (exists && metadataExists && metadata.Type == ResourceType.FILE && Equals(metadata.Id, file.Id))
                {
                    bool isPlaceHolder()
                    {
                        return metadata.State == ResourceState.PLACEHOLDER;
                    }

                    bool hasChanged()
                    {
                        // Unlike the folder check, this one compares size, and it compares
                        // signatures even when the remote signature is missing.
                        return file.Size != metadata.Size
                        || !DateTimeTicksPrecisionComparison.EqualsToMillisPrecision(file.LastUpdatedDate.ToUniversalTime(), metadata.LastUpdatedDate)
                        || !DateTimeTicksPrecisionComparison.EqualsToMillisPrecision(file.CreatedDate.ToUniversalTime(), metadata.CreatedDate)
                        || !Equals(file.Signature, metadata.CachedSignature);
                    }

                    if (isPlaceHolder() && hasChanged())
                    {
                        LOG.Info($"CreateFilePlaceholder - Updating placeholder file metadata: path='{relativePath}'");
                        // Replaces the whole entry with fresh remote values, not only the fields
                        // that changed.
                        transaction.Put(relativePath, newMetadata.Build());
                    }
                    else
                    {
                        LOG.Info("CreateFilePlaceholder - Cache and file metadata found: path='" + relativePath + "'");
                    }

                    return true;
                }

                if (exists)
                {
                    LOG.Warn("CreateFilePlaceholder - Unable to create file (file by that name already exists): path='" + relativePath + "'");
                    return false;
                }

                if (metadataExists)
                {
                    LOG.Warn("CreateFilePlaceholder - Unable to create file (metadata already exists): path='" + relativePath + "'");
                    return false;
                }

                using (Profiler.Measure("documentFullPath", fullPath, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, "CreateFilePlaceHolder.FileCreate"))
                {
                    // File.Create makes a zero-length file, and Close releases the handle at once,
                    // before the metadata is written.
                    File.Create(fullPath).Close();
                    transaction.Put(relativePath, newMetadata.Build());
                }

                LOG.Debug("CreateFilePlaceholder - Created file placeholder: path='" + relativePath + "'");
                return true;
            }
        }
        
        /// <summary>
        /// Runs after all pages are listed. First it deletes local children that the remote listing
        /// no longer has, except documents in LOCAL state. Then it revisits the conflicting
        /// entries, removing a same-named local resource with a different id before reconciling the
        /// remote one into that name. Last, it reports how many files, directories or metadata
        /// entries had to be rebuilt.
        /// </summary>
        private void ReconcileLocalCacheWithRemoteContent(IMetadataManagerTransaction transaction, string relativePath, DateTime fetchStarted,
            DirectoryInfo dirInfo, MetricsReport report, List<LocalFolderMetadata> allFolders, List<FileMetadata> allDocuments, 
            List<LocalFolderMetadata> conflictingFolders, List<FileMetadata> conflictingDocuments,
            ISet<string> createdFolderPlaceholdersSet, ISet<string> createdDocumentPlaceholdersSet,
            ResourceMetadata relativePathMetadata)
        {
            var remoteFolderNames = allFolders.ConvertAll(d => d.Name);
            var remoteDocumentNames = allDocuments.ConvertAll(f => f.Name);

            // Filled only while SkipFetchingConflictingResources is on. With the feature off it
            // stays empty, so no conflicting entry is skipped below.
            ISet<string> localNonDeletedResourceIds = new HashSet<string>();
            // Remove outdated local folders
            if (featureManager.IsFeatureEnabled(FeatureName.SkipFetchingConflictingResources))
            {
                // This overload also returns, through its out argument, the ids used below to skip
                // conflicting entries.
                WhenOnlyLocal(transaction, relativePath, remoteFolderNames, dirInfo.GetDirectories(), info =>
                    DeleteLocalOutOfSyncFolder(transaction, relativePath, info.Name, Optional.of(fetchStarted)), out var localNonDeletedFolderIds);
                localNonDeletedResourceIds.UnionWith(localNonDeletedFolderIds);
            } else
            {
                WhenOnlyLocal(remoteFolderNames, dirInfo.GetDirectories(), info => DeleteLocalOutOfSyncFolder(transaction, relativePath, info.Name, Optional.of(fetchStarted)));
            }
            

            // Remove outdated local documents
            Func<FileSystemInfo, bool> deleteLocalOutOfSyncDoc = info =>
            {
                var documentRelativePath = Path.Combine(relativePath, info.Name);
                // do not delete locally created documents
                if (transaction.TryGetValue(documentRelativePath, out var docMetadata)
                        && docMetadata.State == ResourceState.LOCAL)
                {
                    return false;
                }
                else
                {
                    // Any other state, or no entry at all, is deleted as out of sync, with
                    // fetchStarted passed along. The bool is what WhenOnlyLocal receives back.
                    return DeleteLocalOutOfSyncDocument(transaction, relativePath, info.Name, true, Optional.of(fetchStarted));
                }
            };
            if (featureManager.IsFeatureEnabled(FeatureName.SkipFetchingConflictingResources))
            {
                WhenOnlyLocal(transaction, relativePath, remoteDocumentNames, dirInfo.GetFiles(),
                    info => deleteLocalOutOfSyncDoc(info), out var localNonDeletedDocumentIds);
                localNonDeletedResourceIds.UnionWith(localNonDeletedDocumentIds);
            }
            else
            {
                WhenOnlyLocal(remoteDocumentNames, dirInfo.GetFiles(),
                    info => deleteLocalOutOfSyncDoc(info));
            }


            // Passed by ref to ReconcileFolder and ReconcileDocument, which increment them for
            // every rebuild; they are reported at the end.
            double missingFolderCacheCount = 0;
            double missingFolderMetadataCount = 0;
            double missingDocumentCacheCount = 0;
            double missingDocumentMetadataCount = 0;

            // Handle remote resources that weren't updated in the above cleanup loops because they are considered "conflicting" resources
            conflictingFolders.ForEach(folder =>
            {
                // Skips a remote folder whose id belongs to a local child that survived the
                // cleanup above, so no second copy is made under the remote name.
                if (localNonDeletedResourceIds.Contains(folder.Id))
                {
                    LOG.Info("Skipping creating of placeholder for folder with name: " + folder.Name + " and id: " + folder.Id);
                    report.AddCount("SkippedFolderPlaceholderCreation", 1);
                    return;
                }

                // While SkipConflictResourceCleanForDuplicate is on, a conflicting entry whose
                // name already got a placeholder in this fetch is left alone instead of replacing
                // it.
                if (featureManager.IsFeatureEnabled(FeatureName.SkipConflictResourceCleanForDuplicate))
                {
                    if (createdFolderPlaceholdersSet.Contains(folder.Name))
                    {
                        LOG.Info("Skip clean of folder with name: " + folder.Name + " and id: " + folder.Id + " as a placeholder with same name is already created");
                        report.AddCount(SKIP_CONFLICT_FOLDER_CLEANUP_METRIC, 1);
                        return;
                    }
                }

                string folderRelativePath = Path.Combine(relativePath, folder.Name);
                string fullPath = ToFullPath(folderRelativePath);
                // Removes only a directory whose FOLDER metadata has a different id.
                // Optional.empty means no fetchStarted is passed for this deletion.
                if (Directory.Exists(fullPath) &&
                    transaction.TryGetValue(folderRelativePath, out var metadata) &&
                    metadata.Type == ResourceType.FOLDER &&
                    !string.Equals(metadata.Id, folder.Id))
                {
                    DeleteLocalOutOfSyncFolder(transaction, relativePath, folder.Name, Optional.empty<DateTime>());
                }
                // Runs even when nothing was deleted, so a folder whose placeholder could not be
                // created earlier can still get a directory or metadata now.
                ReconcileFolder(transaction, folder, folderRelativePath, report, ref missingFolderCacheCount, ref missingFolderMetadataCount);
            });

            // Handle remote resources that weren't updated in the above cleanup loops because they are considered "conflicting" resources
            conflictingDocuments.ForEach(document =>
            {
                if (localNonDeletedResourceIds.Contains(document.Id))
                {
                    LOG.Info("Skipping creating of placeholder for document with name: " + document.Name + " and id: " + document.Id);
                    report.AddCount("SkippedDocumentPlaceholderCreation", 1);
                    return;
                }

                if (featureManager.IsFeatureEnabled(FeatureName.SkipConflictResourceCleanForDuplicate))
                {
                    if (createdDocumentPlaceholdersSet.Contains(document.Name))
                    {
                        LOG.Info("Skip clean of document with name: " + document.Name + " and id: " + document.Id + " as a placeholder with same name is already created");
                        report.AddCount(SKIP_CONFLICT_DOCUMENT_CLEANUP_METRIC, 1);
                        return;
                    }
                }

                string documentRelativePath = Path.Combine(relativePath, document.Name);
                if (File.Exists(ToFullPath(documentRelativePath)) &&
                    transaction.TryGetValue(documentRelativePath, out var metadata) &&
                    metadata.Type == ResourceType.FILE &&
                    metadata.Id != document.Id)
                {
                    // A different-id file in LOCAL state goes to RecoverLocalFileIfUnreferenced
                    // instead of being deleted.
                    if (metadata.State == ResourceState.LOCAL)
                    {
                        RecoverLocalFileIfUnreferenced(transaction, documentRelativePath);
                    }
                    else
                    {
                        DeleteLocalOutOfSyncDocument(transaction, relativePath, document.Name, true, Optional.empty<DateTime>());
                    }
                }
                ReconcileDocument(transaction, document, documentRelativePath, report, ref missingDocumentCacheCount, ref missingDocumentMetadataCount);
            });

            // The four counters are summed only for the per-state metric. Example: 1 missing
            // folder cache and 2 missing document metadata report missingCacheError.folder=1,
            // missingMetadataError.document=2 and ResourceStateOnMissingCacheOrMetadata.<state>=3.
            double totalCacheUpdates = 0;
            if (missingFolderCacheCount > 0)
            {
                report.AddCount("missingCacheError.folder", missingFolderCacheCount);
                totalCacheUpdates += missingFolderCacheCount;
            }
            if (missingFolderMetadataCount > 0)
            {
                report.AddCount("missingMetadataError.folder", missingFolderMetadataCount);
                totalCacheUpdates += missingFolderMetadataCount;
            }
            if (missingDocumentCacheCount > 0)
            {
                report.AddCount("missingCacheError.document", missingDocumentCacheCount);
                totalCacheUpdates += missingDocumentCacheCount;
            }
            if (missingDocumentMetadataCount > 0)
            {
                report.AddCount("missingMetadataError.document", missingDocumentMetadataCount);
                totalCacheUpdates += missingDocumentMetadataCount;
            }
            if (totalCacheUpdates > 0)
            {
                report.AddCount("ResourceStateOnMissingCacheOrMetadata." + relativePathMetadata.State.ToString(), totalCacheUpdates);
            }
        }

        /// <summary>
        /// Brings one remote document's cache entry in line, based on metadataExists (DELETED and
        /// RECOVERED count as absent) and documentExists. Both present: a changed placeholder is
        /// refreshed. Metadata only: the empty file is recreated. File only: the local file may be
        /// recovered and then recreated. Neither: a new placeholder is created.
        /// </summary>
        private void ReconcileDocument(IMetadataManagerTransaction transaction, FileMetadata file, string documentRelativePath, MetricsReport report, ref double missingDocumentCacheCount, ref double missingDocumentMetadataCount)
        {
            string documentFullPath = ToFullPath(documentRelativePath);
            ResourceMetadata.Builder newMetadata = new ResourceMetadata.Builder(timeProvider)
                .SetId(file.Id)
                .SetCreatedDate(DateTime.SpecifyKind(file.CreatedDate.ToUniversalTime(), DateTimeKind.Utc))
                .SetLastUpdatedDate(DateTime.SpecifyKind(file.LastUpdatedDate.ToUniversalTime(), DateTimeKind.Utc))
                .SetType(ResourceType.FILE)
                .SetState(ResourceState.PLACEHOLDER)
                .SetSize(file.Size)
                .SetCachedSignature(file.Signature);

            bool metadataExists = transaction.TryGetValue(documentRelativePath, out ResourceMetadata metadata) && !ResourceState.DELETED.Equals(metadata.State)
                    && !ResourceState.RECOVERED.Equals(metadata.State);
            bool documentExists = File.Exists(documentFullPath);

            Action recreateFileAndMetadata = () =>
            {
                File.Create(documentFullPath).Close();
                transaction.Put(documentRelativePath, newMetadata.Build());
            };

            if (metadataExists)
            {
                // The counters treat a true result from ExecuteUnlessIsReferenced as the recreate
                // action having run. A path referenced by pending journal changes is left
                // untouched.
                if (documentExists)
                {
                    // Update placeholder metadata when the remote document changed
                    if (metadata.State == ResourceState.PLACEHOLDER && 
                        (file.Size != metadata.Size
                        || !DateTimeTicksPrecisionComparison.EqualsToMillisPrecision(file.LastUpdatedDate.ToUniversalTime(), metadata.LastUpdatedDate)
                        || !DateTimeTicksPrecisionComparison.EqualsToMillisPrecision(file.CreatedDate.ToUniversalTime(), metadata.CreatedDate)))
                    {
                        // Only size and dates decide here, and an entry that is not a PLACEHOLDER
                        // is never overwritten.
                        LOG.Debug("File metadata already exists, path='" + documentRelativePath + "'. will update the metadata.");
                        transaction.Put(documentRelativePath, newMetadata.Build());
                    }
                }
                else
                {
                    // Check for pending journal changes because it is still possible even if the document exists.
                    // Locally created documents won't have a journal change until closed, but still need to be synced.
                    if (journalChangeManager.ExecuteUnlessIsReferenced(documentRelativePath, IxbeRex.Util.Files.ANCESTOR_SUPPLIER, recreateFileAndMetadata))
                    {
                        // Create missing file placeholder
                        missingDocumentCacheCount++;
                        LOG.Error("Cache missing for '" + documentRelativePath + "', recreated placeholder.");
                    }
                    else
                    {
                        LOG.Debug("Skip recreating placeholder because file has pending changes, path='" + documentFullPath + "'");
                    }
                }
            }
            else
            {
                if (documentExists)
                {
                    // Check for pending journal changes because it is still possible even if the document exists.
                    // Locally created documents won't have a journal change until closed, but still need to be synced.
                    // We are able to get here if a download and file close occur before fetch folder was called
                    bool recoveredFile = false;

                    // While RecoverResourceWithNoMetadata is off, recoveredFile stays false and an
                    // existing file without metadata is left as it is.
                    if (featureManager.IsFeatureEnabled(FeatureName.RecoverResourceWithNoMetadata))
                    {
                        journalChangeManager.ExecuteUnlessIsReferenced(documentRelativePath, IxbeRex.Util.Files.ANCESTOR_SUPPLIER, () =>
                        {
                            //When processing remote list there is a chance of a 'Remove' call from the filter driver, but it
                            //hasn't persisted its metadata because the file is executing a sync lock and paused.
                            //If no metadata is found, we'll check to see if the file is about to be deleted because the
                            //metadata could be there too soon.
                            if (!transaction.TryGetValue(documentRelativePath, out var updatedMetadata) || ResourceState.DELETED.Equals(updatedMetadata.State))
                            {
                                // Metadata is read again from the transaction inside the action.
                                // Recovery happens only if the entry is still absent or DELETED.
                                recoveredFile = RecoverLocalFileIfUnreferenced(transaction, documentRelativePath);
                            }
                        });
                    }
                    // After a recovery the path is treated as empty: File.Create writes a new
                    // zero-length placeholder, truncating any file still present, and fresh
                    // metadata follows.
                    if (recoveredFile)
                    {
                        // Create missing file metadata
                        recreateFileAndMetadata();
                        missingDocumentMetadataCount++;
                        LOG.Error("Metadata missing for document at '" + documentRelativePath + "', placeholder recreated.");
                    }
                    else
                    {
                        LOG.Debug("Skip creating placeholder because file already exists locally, path='" + documentFullPath + "'");
                    }
                }
                else
                {
                    // Create missing file
                    recreateFileAndMetadata();
                    LOG.Info("Created placeholder file at '" + documentRelativePath + "'");
                }
            }
        }

        /// <summary>
        /// Folder counterpart of ReconcileDocument, with DELETED and IGNORED counted as absent. It
        /// differs in the directory-without-metadata case: the existing directory is kept and only
        /// the metadata is written back.
        /// </summary>
        private void ReconcileFolder(IMetadataManagerTransaction transaction, LocalFolderMetadata folder, string folderRelativePath, MetricsReport report, ref double missingFolderCacheCount, ref double missingFolderMetadataCount)
        {
            string folderFullPath = ToFullPath(folderRelativePath);
            ResourceMetadata.Builder newMetadata = new ResourceMetadata.Builder(timeProvider)
                .SetId(folder.Id)
                .SetCreatedDate(DateTime.SpecifyKind(folder.CreatedDate.ToUniversalTime(), DateTimeKind.Utc))
                .SetLastUpdatedDate(DateTime.SpecifyKind(folder.LastUpdatedDate.ToUniversalTime(), DateTimeKind.Utc))
                .SetType(ResourceType.FOLDER)
                .SetState(ResourceState.PLACEHOLDER)
                .SetCachedSignature(folder.Signature.ValueOrDefault(null));
            bool metadataExists = transaction.TryGetValue(folderRelativePath, out ResourceMetadata metadata)
                && !ResourceState.DELETED.Equals(metadata.State)
                && !ResourceState.IGNORED.Equals(metadata.State);

            bool folderExists = Directory.Exists(folderFullPath);

            Action recreateFolderAndMetadata = () =>
            {
                Directory.CreateDirectory(folderFullPath);
                transaction.Put(folderRelativePath, newMetadata.Build());
            };

            if (metadataExists)
            {
                if (folderExists)
                {
                    // Update placeholder metadata when the remote folder changed
                    if (metadata.State == ResourceState.PLACEHOLDER &&
                            (!DateTimeTicksPrecisionComparison.EqualsToMillisPrecision(folder.LastUpdatedDate.ToUniversalTime(), metadata.LastUpdatedDate)
                            || !DateTimeTicksPrecisionComparison.EqualsToMillisPrecision(folder.CreatedDate.ToUniversalTime(), metadata.CreatedDate)))
                    {
                        // Only the dates decide here; the cached signature is not compared, unlike
                        // in CreateFolderPlaceholder.
                        LOG.Debug("Folder metadata already exists, path='" + folderRelativePath + "'. Will update the metadata.");
                        transaction.Put(folderRelativePath, newMetadata.Build());
                    }
                }
                else
                {
                    // Check for pending journal changes because it is still possible even if the document exists.
                    // Locally created documents won't have a journal change until closed, but still need to be synced.
                    if (journalChangeManager.ExecuteUnlessIsReferenced(folderRelativePath, IxbeRex.Util.Files.ANCESTOR_SUPPLIER, recreateFolderAndMetadata))
                    {
                        // Create missing folder placeholder
                        missingFolderCacheCount++;
                        LOG.Error("Cache missing for '" + folderRelativePath + "', recreated placeholder.");

                    }
                    else
                    {
                        LOG.Debug("Skip recreating placeholder because folder has pending changes, path='" + folderRelativePath + "'");
                    }
                }
            }
            else
            {
                // There seems to be some windows folder system folders (for eg Thumbnails) which goes and creates another system hidden file/folder 
                // with a random name after creating the initial folder. Metadata manager then don't have an entry for random file and existing code 
                // doesn't handle this condition correctly and then runs into exception while listing contents of a directory, where this check resolves the issue.
                if (folderExists)
                {
                    // Check for pending journal changes because it is still possible even if the document exists.
                    // Locally created documents won't have a journal change until closed, but still need to be synced.
                    // We are able to get here if a download and file close occur before fetch folder was called
                    bool isMetadataMissing = false;
                    bool recreatedMetadata = false;

                    // Both flags are set together inside the action. The metadata counter moves
                    // only when the action actually wrote an entry.
                    if (featureManager.IsFeatureEnabled(FeatureName.RecoverResourceWithNoMetadata))
                    {
                        journalChangeManager.ExecuteUnlessIsReferenced(folderRelativePath, IxbeRex.Util.Files.ANCESTOR_SUPPLIER, () =>
                        {
                            //When processing remote list there is a chance of a 'Remove' call from the filter driver, but it
                            //hasn't persisted its metadata because the file is executing a sync lock and paused.
                            //If no metadata is found, we'll check to see if the file is about to be deleted because the
                            //metadata could be there too soon.
                            if (!transaction.TryGetValue(folderRelativePath, out var updatedMetadata) || ResourceState.DELETED.Equals(updatedMetadata.State))
                            {
                                transaction.Put(folderRelativePath, newMetadata.Build());
                                isMetadataMissing = true;
                                LOG.Error("Metadata missing for folder at '" + folderRelativePath + "', recreated metadata.");
                                recreatedMetadata = true;
                            }
                        });
                        if (isMetadataMissing)
                        {
                            missingFolderMetadataCount++;
                        }
                    }

                    if (!recreatedMetadata)
                    {
                        LOG.Debug("Skip creating placeholder because folder already exists locally, path='" + folderRelativePath + "'");
                    }
                }
                else
                {
                    // Create missing folder
                    recreateFolderAndMetadata();
                    LOG.Info("Created placeholder folder at '" + folderRelativePath + "'");
                }
            }
        }

        /// <summary>
        /// Checks the local directory against child metadata taken from metadataManager rather than
        /// the transaction. Every local child must have active metadata, and active metadata left
        /// without a local child is rebuilt as a placeholder. An unreferenced child with no active
        /// metadata throws ResourceMetadataNotFoundException, which makes the caller fall back to a
        /// full fetch. totalCacheUpdates is the number of placeholders rebuilt.
        /// </summary>
        private void PerformLocalReconciliation(string relativePath, IMetadataManagerTransaction transaction, MetricsReport metricsReport, out double totalCacheUpdates)
        {
            // A local stands in for the out parameter because lambdas cannot capture out
            // parameters. It is copied out after Instrument returns.
            double localTotalCacheUpdates = 0;

            MetricsUtils.Instrument(metricsReport, "PerformLocalReconciliation", () =>
            {
                DirectoryInfo dirInfo = new DirectoryInfo(ToFullPath(relativePath));

                // Retrieve all child entries, including documents and folders.
                IDictionary<string, ResourceMetadata> childEntries = metadataManager.GetEntriesWithParentPath(relativePath);

                // Iterate through all documents we have locally to reconcile with metadata,
                // deleted documents will be removed from childEntries dictionary.
                FileInfo[] documents = dirInfo.GetFiles();
                // Each local child that matches active metadata removes its entry, so after both
                // loops only metadata with no local child remains.
                foreach (FileInfo info in documents)
                {
                    string documentRelativePath = Path.Combine(relativePath, info.Name);
                    ReconcileLocalDocument(documentRelativePath, ref childEntries);
                }

                // Iterate through all subdirectories we have locally to reconcile with metadata,
                // deleted directories will be removed from childEntries dictionary.
                DirectoryInfo[] childDirectories = dirInfo.GetDirectories();
                foreach (DirectoryInfo info in childDirectories)
                {
                    string subdirectoryRelativePath = Path.Combine(relativePath, info.Name);
                    ReconcileLocalDirectory(subdirectoryRelativePath, ref childEntries);
                }

                // Nothing is left to reconcile when every entry matched a local child.
                if (Collections.IsNullOrEmpty(childEntries))
                {
                    return;
                }

                // Check for documents and subdirectories that received pending updates locally
                // and ensure that there are displayed properly in the cache.
                double missingCacheDocumentCount = 0;
                double missingCacheFolderCount = 0;
                // Entries left are either inactive, which the helpers skip, or active metadata
                // whose file or directory is missing on disk, which the helpers recreate. Entries
                // of any other type are ignored.
                foreach (KeyValuePair<string, ResourceMetadata> childEntry in childEntries)
                {
                    ResourceMetadata childMetadata = childEntry.Value;

                    if (ResourceType.FILE.Equals(childMetadata.Type))
                    {
                        ReconcileLocalDocumentMetadataEntry(childEntry, transaction, ref missingCacheDocumentCount);
                    }
                    else if (ResourceType.FOLDER.Equals(childMetadata.Type))
                    {
                        ReconcileLocalDirectoryMetadataEntry(childEntry, transaction, ref missingCacheFolderCount);
                    }
                }

                if (missingCacheDocumentCount > 0)
                {
                    metricsReport.AddCount(LOCAL_MISSING_CACHE_ERROR_DOCUMENT_METRIC, missingCacheDocumentCount);
                    localTotalCacheUpdates += missingCacheDocumentCount;
                }
                if (missingCacheFolderCount > 0)
                {
                    metricsReport.AddCount(LOCAL_MISSING_CACHE_ERROR_FOLDER_METRIC, missingCacheFolderCount);
                    localTotalCacheUpdates += missingCacheFolderCount;
                }
                // Example: 1 rebuilt document and 2 rebuilt folders report
                // local.missingCacheError.document=1, local.missingCacheError.folder=2 and
                // local.missingCacheError=3, and the caller receives totalCacheUpdates=3.
                if (localTotalCacheUpdates > 0)
                {
                    metricsReport.AddCount(LOCAL_MISSING_CACHE_ERROR_METRIC, localTotalCacheUpdates);
                }
            });
            totalCacheUpdates = localTotalCacheUpdates;
        }

        /*
         * Document still exists locally and will be removed from given childEntries when it is not marked as deleted.
         */
        private void ReconcileLocalDocument(string documentRelativePath, ref IDictionary<string, ResourceMetadata> childEntries)
        {
            // A local file is accepted only when its metadata is neither DELETED nor RECOVERED.
            // Otherwise, unless pending journal changes reference the path, the action throws and
            // aborts the whole reconciliation.
            if (childEntries.TryGetValue(documentRelativePath, out ResourceMetadata metadata) && !ResourceState.DELETED.Equals(metadata.State)
                    && !ResourceState.RECOVERED.Equals(metadata.State))
            {
                // Document from local cache still exists in metadata, remove entry so that we
                // aren't left with all remaining metadata with no local values.
                childEntries.Remove(documentRelativePath);
            }
            else
            {
                // Check for pending journal changes because it is still possible even if the document exists.
                // Locally created documents won't have a journal change until closed, but still need to be synced.
                journalChangeManager.ExecuteUnlessIsReferenced(documentRelativePath, IxbeRex.Util.Files.ANCESTOR_SUPPLIER, () =>
                {
                    throw new ResourceMetadataNotFoundException("No metadata found for document path: " + documentRelativePath);
                });
            }
        }

        /*
         * Subdirectory still exists locally and will be removed from given childEntries when it is not marked as deleted.
         */
        private void ReconcileLocalDirectory(string subdirectoryRelativePath, ref IDictionary<string, ResourceMetadata> childEntries)
        {
            // Same rule as for documents, with IGNORED in place of RECOVERED as the second
            // inactive state.
            if (childEntries.TryGetValue(subdirectoryRelativePath, out ResourceMetadata metadata) && !ResourceState.DELETED.Equals(metadata.State)
                   && !ResourceState.IGNORED.Equals(metadata.State))
            {
                // Subdirectory from local cache still exists in metadata, remove entry so that we
                // aren't left with all remaining metadata with no local values.
                childEntries.Remove(subdirectoryRelativePath);
            }
            else
            {
                // Check for pending journal changes because it is still possible even if the directory exists.
                // Locally created directories won't have a journal change until closed, but still need to be synced.
                journalChangeManager.ExecuteUnlessIsReferenced(subdirectoryRelativePath, IxbeRex.Util.Files.ANCESTOR_SUPPLIER, () =>
                {
                    throw new ResourceMetadataNotFoundException("No metadata found for directory path: " + subdirectoryRelativePath);
                });
            }
        }

        /*
         * We expect to find the local cache already in place for this document when we get to this method.
         * This is normally the case unless there was a crash or some problem happened during fetch folder
         * that would have put the metadata into an invalidated state.
         */
        private void ReconcileLocalDocumentMetadataEntry(KeyValuePair<string, ResourceMetadata> childEntry,
            IMetadataManagerTransaction transaction, ref double missingCacheDocumentCount)
        {
            ResourceMetadata childMetadata = childEntry.Value;

            // Ignore updated and retrieved deleted documents, we only want to check for updates to locally retained documents.
            if (ResourceState.DELETED.Equals(childMetadata.State) || ResourceState.RECOVERED.Equals(childMetadata.State))
            {
                return;
            }

            string documentRelativePath = childEntry.Key;

            // There is always pending journal changes as a result of journaling an update during a write,
            // but checking anyway since we will execute a missing metadata step if it is not found.
            if (journalChangeManager.ExecuteUnlessIsReferenced(documentRelativePath, IxbeRex.Util.Files.ANCESTOR_SUPPLIER, () =>
            {
                // The rebuilt entry copies id, dates, size and signature from the old metadata,
                // but resets the state to PLACEHOLDER.
                ResourceMetadata.Builder newMetadata = new ResourceMetadata.Builder(timeProvider)
                        .SetId(childMetadata.Id)
                        .SetCreatedDate(DateTime.SpecifyKind(childMetadata.CreatedDate.ToUniversalTime(), DateTimeKind.Utc))
                        .SetLastUpdatedDate(DateTime.SpecifyKind(childMetadata.LastUpdatedDate.ToUniversalTime(), DateTimeKind.Utc))
                        .SetType(ResourceType.FILE)
                        .SetState(ResourceState.PLACEHOLDER)
                        .SetSize(childMetadata.Size)
                        .SetCachedSignature(childMetadata.CachedSignature);
                // Creates an empty file at the missing path before the entry is written back.
                File.Create(ToFullPath(documentRelativePath)).Close();
                transaction.Put(documentRelativePath, newMetadata.Build());
            }))
            {
                // Create missing local cache file
                missingCacheDocumentCount++;
                LOG.Error("PerformLocalReconciliation: Cache missing for '" + documentRelativePath + "', recreated placeholder.");
            }
        }

        /*
         * We expect to find the local cache already in place for this subdirectory when we get to this method.
         * This is normally the case unless there was a crash or some problem happened during fetch folder
         * that would have put the metadata into an invalidated state.
         */
        private void ReconcileLocalDirectoryMetadataEntry(KeyValuePair<string, ResourceMetadata> childEntry,
           IMetadataManagerTransaction transaction, ref double missingCacheFolderCount)
        {
            ResourceMetadata childMetadata = childEntry.Value;

            // Ignore updated and deleted subdirectories, we only want to check for updates to locally retained subdirectories.
            if (ResourceState.DELETED.Equals(childMetadata.State) || ResourceState.IGNORED.Equals(childMetadata.State))
            {
                return;
            }

            string subdirectoryRelativePath = childEntry.Key;

            // There is always pending journal changes as a result of journaling an update during a write,
            // but checking anyway since we will execute a missing metadata step if it is not found.
            if (journalChangeManager.ExecuteUnlessIsReferenced(subdirectoryRelativePath, IxbeRex.Util.Files.ANCESTOR_SUPPLIER, () =>
            {
                // Copies id, dates and signature, and sets the state to PLACEHOLDER.
                ResourceMetadata.Builder newMetadata = new ResourceMetadata.Builder(timeProvider)
                        .SetId(childMetadata.Id)
                        .SetCreatedDate(DateTime.SpecifyKind(childMetadata.CreatedDate.ToUniversalTime(), DateTimeKind.Utc))
                        .SetLastUpdatedDate(DateTime.SpecifyKind(childMetadata.LastUpdatedDate.ToUniversalTime(), DateTimeKind.Utc))
                        .SetType(ResourceType.FOLDER)
                        .SetState(ResourceState.PLACEHOLDER)
                        .SetCachedSignature(childMetadata.CachedSignature);
                // CreateDirectory also creates any missing parent directories and does nothing if
                // the directory already exists.
                Directory.CreateDirectory(ToFullPath(subdirectoryRelativePath));
                transaction.Put(subdirectoryRelativePath, newMetadata.Build());
            }))
            {
                // Create missing local cache folder
                missingCacheFolderCount++;
                LOG.Error("PerformLocalReconciliation: Cache missing for '" + subdirectoryRelativePath + "', recreated placeholder.");
            }
        }
    }
}
