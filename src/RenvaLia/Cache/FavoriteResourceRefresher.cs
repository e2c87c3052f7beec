/*
 * Refreshes the local cache of the user's favorite files and folders from remote storage. It skips
 * folders whose remote signature matches the one stored from an earlier pass. The public entry
 * points reach RefreshResourcesAsync, which runs the work on a thread-pool task and returns 0 at
 * once if another refresh already holds the lock. Each pass may first reload the favorites list,
 * then stops when syncing is disabled, filters the favorites through GetFavoritesToRefresh and
 * refreshes each one through the cache manager. State kept between passes lives in the refresher
 * storage: a signature per folder and the favorite IDs seen on the last full pass.
 */
using RenvaLia.Cache.Model;
using RenvaLia.StorageProvider;
using IxbeRex;
using IxbeRex.Metrics;
using IxbeRex.Util;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace RenvaLia.Cache
{
    /// <summary>
    /// Default implementation of <see cref="IFavoriteResourceRefresher"/>.
    /// This class is thread safe.
    /// </summary>
    public class FavoriteResourceRefresher : IFavoriteResourceRefresher
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(FavoriteResourceRefresher));

        private readonly IFavoriteDataManager favoriteDataManager;
        private readonly IStorageProvider storageProvider;
        private readonly ICacheManager cacheManager;
        /// <summary>
        /// Its Value supplies the root folder's id and name, which are read anew during each pass
        /// to prune storage and to filter favorites.
        /// </summary>
        private readonly CachedEntity<UserProfile> cachedUserProfile;
        private readonly IMetricsReporter metricsReporter;
        /// <summary>
        /// Holds the stored folder signatures and the previous favorite ID set. These carry over
        /// between passes and decide which favorites can be skipped.
        /// </summary>
        private readonly IFavoriteResourceRefresherStorage favoriteResourceRefresherStorage;

        /// <summary>
        /// Used only with Monitor.TryEnter, so a request made during a running refresh is dropped
        /// rather than queued.
        /// </summary>
        private readonly object semaphore = new object();

        /// <summary>
        /// Constructor.
        /// </summary>
        public FavoriteResourceRefresher(
            IFavoriteDataManager favoriteDataManager,
            IStorageProvider storageProvider,
            ICacheManager cacheManager,
            CachedEntity<UserProfile> cachedUserProfile,
            IMetricsReporter metricsReporter,
            IFavoriteResourceRefresherStorage favoriteResourceRefresherStorage)
        {
            this.favoriteDataManager = favoriteDataManager;
            this.storageProvider = storageProvider;
            this.cacheManager = cacheManager;
            this.cachedUserProfile = cachedUserProfile;
            this.metricsReporter = metricsReporter;
            this.favoriteResourceRefresherStorage = favoriteResourceRefresherStorage;
        }

        /// <summary>
        /// Toggle whether sync favorites is enabled/disabled.
        /// </summary>
        /// <returns>True if sync favorites is enabled.</returns>
        public bool ToggleSyncFavoritesStatus()
        {
            LOG.Debug($"Entering: {MethodBase.GetCurrentMethod().Name}");
            return SetSyncFavoritesStatusInternal(null);
        }

        /// <summary>
        /// Set sync favorites is enabled/disabled.
        /// </summary>
        /// <param name="newSyncFavoritesStatus">true to enable sync favorites.</param>
        /// <returns>True if sync favorites is enabled.</returns>
        public bool SetSyncFavoritesStatus(bool newSyncFavoritesStatus)
        {
            LOG.Debug($"Entering: {MethodBase.GetCurrentMethod().Name}");
            return SetSyncFavoritesStatusInternal(newSyncFavoritesStatus);
        }

        private bool SetSyncFavoritesStatusInternal(bool? syncFavoritesStatus)
        {
            // A null argument toggles the current value; any other value replaces it. For example,
            // calling toggle while sync is enabled disables it, and no refresh starts.
            favoriteDataManager.IsFavoritesSyncEnabled = syncFavoritesStatus ?? !favoriteDataManager.IsFavoritesSyncEnabled;
            if (favoriteDataManager.IsFavoritesSyncEnabled)
            {
                // The returned task is not awaited, so the status is returned while the full
                // refresh is still running. If a refresh is already in progress, this one is
                // skipped.
                RefreshResources(true);
            }

            return favoriteDataManager.IsFavoritesSyncEnabled;
        }

        /// <summary>
        /// <see cref="IFavoriteResourceRefresher.RefreshResources(bool)"/>
        /// </summary>
        public Task<int> RefreshResources(bool forceRecursive)
        {
            LOG.Debug($"Entering: {MethodBase.GetCurrentMethod().Name}, forceRecursive='{forceRecursive}'");
            // A full pass: refreshData reloads the favorites list, and the empty Optional makes
            // the pass use all favorites, prune stored signatures and record the favorite IDs.
            return RefreshResourcesAsync(true, forceRecursive, Optional.empty<List<FavoriteResource>>());
        }

        /// <summary>
        /// <see cref="IFavoriteResourceRefresher.RefreshFavorite(FavoriteResource)"/>
        /// </summary>
        public Task<int> RefreshFavorite(FavoriteResource favorite)
        {
            LOG.Debug($"Entering: {MethodBase.GetCurrentMethod().Name}, favorite='{favorite}'");
            var favoriteList = new List<FavoriteResource> { Objects.RequireNonNull(favorite) };
            // The list is not reloaded, and forceRecursive bypasses the change checks. Because a
            // list is supplied, storage pruning and the PreviousFavoriteIds update are both
            // skipped.
            return RefreshResourcesAsync(false, true, Optional.of(favoriteList));
        }

        private Task<int> RefreshResourcesAsync(
            bool refreshData,
            bool forceRecursive,
            Optional<List<FavoriteResource>> favsToRefresh)
        {
            return Task.Run(() =>
            {
                // TryEnter with no timeout returns false at once instead of blocking. Exit runs
                // inside the same lambda, so it runs on the thread that took the lock.
                if (!Monitor.TryEnter(semaphore))
                {
                    LOG.Debug("Skipping refresh attempt since there is one in progress");
                    return 0;
                }

                int refreshedFilesCount;
                try
                {
                    refreshedFilesCount = RefreshResourcesInstrumented(refreshData, forceRecursive, favsToRefresh);
                }
                finally
                {
                    Monitor.Exit(semaphore);
                }

                return refreshedFilesCount;
            });
        }

        private int RefreshResourcesInstrumented(
            bool refreshData,
            bool forceRecursive,
            Optional<List<FavoriteResource>> favsToRefresh)
        {
            // Any exception, including one from creating the report, is logged and turned into 0.
            // Callers therefore get a count rather than a faulted task.
            try
            {
                var report = metricsReporter.CreateReport("RefreshResources");
                return MetricsUtils.Instrument(report, "Total.local", delegate
                {
                    if (refreshData)
                    {
                        int totalCount = MetricsUtils.Instrument(report, "ListFavorites.remote", () => favoriteDataManager.RefreshFavorites());
                        report.AddCount("favorites", totalCount);
                    }

                    // Checked after the optional list reload, so a disabled sync still refreshes
                    // the favorites list but refreshes no content.
                    bool syncingEnabled = favoriteDataManager.IsFavoritesSyncEnabled;
                    report.AddCount("syncing", syncingEnabled ? 1 : 0);
                    if (!syncingEnabled)
                    {
                        LOG.Info("Syncing favorite resources is disabled...");
                        return 0;
                    }

                    int count = RefreshResources(forceRecursive, favsToRefresh, report);

                    report.AddCount("Files.refreshed", count);

                    return count;
                });
            }
            catch (Exception t)
            {
                LOG.Warn("Failed to refresh favorite resources", t);
                return 0;
            }
        }

        private int RefreshResources(
            bool forceRecursive,
            Optional<List<FavoriteResource>> favsToRefresh,
            MetricsReport report)
        {
            ISet<string> favIds = null;

            // A supplied list takes precedence. Otherwise every favorite known to the data manager
            // is considered.
            var allFavorites = favsToRefresh.HasValue ? favsToRefresh.Value : favoriteDataManager.GetFavorites();

            if (!favsToRefresh.HasValue)
            {
                favIds = new HashSet<string>(allFavorites.Select(f => f.Id));

                // Keeps stored signatures only for the root folder and current favorites. For
                // example, stored {root, A, B} with favorites {A, C} drops B's signature.
                favoriteResourceRefresherStorage.KeepOnlyFolderBy(
                    folderId => folderId == cachedUserProfile.Value.RootFolderId || favIds.Contains(folderId));
            }

            // No need to fetch individually favorite since is in the root folder and will
            // fetch root folder will bring it cache anyway.
            var favoritesToRefresh = GetFavoritesToRefresh(forceRecursive, allFavorites, report);
            
            int refreshedFilesCount = 0;
            LOG.Info($"Iterating over {favoritesToRefresh.Count} favorite resources...");

            foreach (var favorite in favoritesToRefresh)
            {
                int localRefreshCount = 0;
                // The outcome is read from whether RunSafely returned a value. A failure is logged
                // with the favorite's id, type and path, and the loop moves on to the next
                // favorite.
                bool refreshCompleted = Functions.RunSafely(
                    () => RefreshFavoriteFileOrFolder(favorite, out localRefreshCount),
                    Optional.of($"Unable to refresh favorite content: id='{favorite.Id}'," +
                    $" type='{favorite.Type}', path='{favorite.Path}'"),
                    true).HasValue;
                // This removes the signature that HasFolderChanged stored earlier in this pass.
                // The next pass then sees the folder as changed.
                if (!refreshCompleted)
                {
                    // Forget the stored signature so the folder is retried on the next pass.
                    favoriteResourceRefresherStorage.KeepOnlyFolderBy(folderId => folderId != favorite.Id);
                }
                // Counts are added even when the refresh did not complete, as long as the out
                // value was set.
                refreshedFilesCount += localRefreshCount;
            }

            LOG.Info($"Refreshed {refreshedFilesCount} favorite files...");

            if (favIds != null)
            {
                // This is written only on full passes and only after the loop. The next
                // GetFavoritesToRefresh uses it to tell newly added root-folder favorites from
                // ones already known.
                favoriteResourceRefresherStorage.PreviousFavoriteIds = favIds;
            }

            return refreshedFilesCount;
        }

        internal List<FavoriteResource> GetFavoritesToRefresh(
            bool forceRecursive,
            List<FavoriteResource> allFavorites,
            MetricsReport report)
        {
            // Forced passes make no remote metadata calls and refresh every given favorite.
            if (forceRecursive)
            {
                return allFavorites;
            }

            // Two filters apply in order. The first drops known favorites under an unchanged root.
            // The second keeps every file and keeps only those folders that HasFolderChanged
            // reports as changed, which costs one remote metadata fetch per folder.
            var favoritesToRefresh = allFavorites;

            // No need to fetch individually favorite since is in the root folder and will
            // fetch root folder will bring it cache anyway (but only if the root folder
            // hasn't changed remotely).
            if (!HasFolderChanged(cachedUserProfile.Value.RootFolderId, report))
            {
                // This drops a favorite whose path starts with ROOT_RELATIVE_PATH followed by the
                // root folder name, if it was already a favorite on the last full pass. A new
                // favorite under the root is still refreshed. The HasFolderChanged call above also
                // records the root's new signature.
                favoritesToRefresh = favoritesToRefresh.FindAll(f =>
                    !(f.Path.StartsWith(Constants.ROOT_RELATIVE_PATH + cachedUserProfile.Value.RootFolderName) &&
                      favoriteResourceRefresherStorage.PreviousFavoriteIds.Contains(f.Id)));
            }

            // Filter out favorite folders that have not changed.
            favoritesToRefresh = favoritesToRefresh.FindAll(f =>
                f.Type == ResourceType.FILE ||
                HasFolderChanged(f.Id, report));

            return favoritesToRefresh;
        }

        /// <summary>
        /// A file counts as 1 only when RefreshDocument succeeds. A folder takes its count from
        /// RefreshFolder. Any other type returns false with a count of 0.
        /// </summary>
        private bool RefreshFavoriteFileOrFolder(FavoriteResource favorite, out int refreshedFilesCount)
        {
            string favoritePath = favorite.Path;

            switch (favorite.Type)
            {
                case ResourceType.FILE:
                    bool refreshed = cacheManager.RefreshDocument(favoritePath);
                    refreshedFilesCount = refreshed ? 1 : 0;
                    return refreshed;
                case ResourceType.FOLDER:
                    return cacheManager.RefreshFolder(favoritePath, out refreshedFilesCount);
                default:
                    refreshedFilesCount = 0;
                    return false;
            }
        }

        /// <summary>
        /// The remote metadata is fetched on every call, even when a signature is stored.
        /// </summary>
        private bool HasFolderChanged(string folderId, MetricsReport report)
        {
            var metadata = MetricsUtils.Instrument(
                report,
                "FetchFolderMetadata.remote",
                () => storageProvider.FetchFolderMetadata(folderId));

            // The folder counts as unchanged only when a non-empty stored signature equals the
            // remote one. A missing or empty stored signature, or a remote signature with no
            // value, always counts as changed.
            if (favoriteResourceRefresherStorage.TryGetFolderHash(folderId, out var storedSignature) &&
                !string.IsNullOrEmpty(storedSignature))
            {
                if (metadata.Signature.HasValue &&
                    storedSignature == metadata.Signature.Value)
                {
                    return false;
                }
            }

            // Update local cached folder metadata.
            metadata.Signature
                .IfPresent(
                    folderSignature => favoriteResourceRefresherStorage.AddOrUpdateFolderHash(folderId, folderSignature));

            // If the remote metadata has no signature, nothing is stored, so the folder is
            // reported as changed on every pass.
            return true;
        }
    }
}
