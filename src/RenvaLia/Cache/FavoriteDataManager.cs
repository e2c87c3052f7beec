/*
 * Keeps a local set of favorite resources in step with the storage provider and decides whether a
 * resource counts as pinned. RefreshFavorites makes the local storage mirror the remote favorites
 * list and records when that happened. CreateFavorite and DeleteFavorite call the provider first,
 * then update local storage and ask the native layer to redraw the item's overlay. The sync switch
 * lives in AppSettings.FavSyncStatus rather than in a field, and while it is off IsPinned reports
 * false for every resource.
 */
using RenvaLia.Cache.Model;
using RenvaLia.StorageProvider;
using IxbeRex;
using IxbeRex.Native;
using IxbeRex.Settings;
using IxbeRex.Util;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RenvaLia.Cache
{
    public class FavoriteDataManager : IFavoriteDataManager
    {
        private readonly IMetadataManager metadataManager;
        private readonly IStorageProvider storageProvider;
        private readonly ITimeProvider timeProvider;
        private readonly IPathConverter pathConverter;
        private readonly INativeOperations nativeOperations;
        private readonly IFavoriteDataStorage favoriteDataStorage;
        private static readonly ILog LOG = LogManager.GetLogger(typeof(FavoriteDataManager));
        /// <summary>
        /// DateTime.MinValue means no refresh has happened yet; only RefreshFavorites moves it
        /// forward.
        /// </summary>
        private DateTime lastFavoritesRefreshTime;

        public FavoriteDataManager(IMetadataManager metadataManager, IStorageProvider storageProvider, ITimeProvider timeProvider,
            IPathConverter pathConverter,
            INativeOperations nativeOperations, IFavoriteDataStorage favoriteDataStorage,
            bool isCleanStart, bool? favoritesSyncEnabled)
        {
            this.metadataManager = metadataManager;
            this.storageProvider = storageProvider;
            this.timeProvider = timeProvider;
            this.pathConverter = pathConverter;
            this.nativeOperations = nativeOperations;
            this.favoriteDataStorage = favoriteDataStorage;

            // During a clean start the Sync Status should be set to false so the API call is not choking.
            if (isCleanStart)
            {
                // On a clean start the stored status is forced to false before
                // favoritesSyncEnabled is applied; a failed save is logged and rethrown, so
                // construction fails.
                try
                {
                    AppSettings.FavSyncStatus = false;
                }
                catch (Exception)
                {
                    LOG.Error("Failure while saving FavSyncStatus to: 'false'");
                    throw;
                }
            }

            // A null argument keeps whatever AppSettings already holds, which after a clean start
            // is false.
            IsFavoritesSyncEnabled = favoritesSyncEnabled ?? AppSettings.FavSyncStatus;
            lastFavoritesRefreshTime = DateTime.MinValue;
        }

        /// <summary>
        /// There is no backing field: the getter reads AppSettings on every call, and a failed save
        /// in the setter is only logged, so the getter keeps returning the old value.
        /// </summary>
        public bool IsFavoritesSyncEnabled
        {
            get { return AppSettings.FavSyncStatus; }
            set
            {
                try
                {
                    AppSettings.FavSyncStatus = value;
                }
                catch (Exception e)
                {
                    LOG.Error($"Failure while saving FavSyncStatus to: '{value}'", e);
                }
            }
        }

        public TimeSpan IntervalSinceLastFavoritesRefresh()
        {
            // Before the first refresh this returns TimeSpan.MaxValue, so any comparison against a
            // refresh interval treats the favorites as stale.
            if (lastFavoritesRefreshTime == DateTime.MinValue)
            {
                return TimeSpan.MaxValue;
            }

            return timeProvider.UtcNow - lastFavoritesRefreshTime;
        }

        public List<FavoriteResource> GetFavorites()
        {
            LOG.Debug($"Entering: {System.Reflection.MethodBase.GetCurrentMethod().Name}");
            return favoriteDataStorage.Values().ToList();
        }

        public bool IsFavorite(string resourceId)
        {
            return favoriteDataStorage.ContainsKey(resourceId);
        }

        public bool IsPinned(string resourceId, string relativePath)
        {
            // An empty dictionary makes every ancestor lookup fall through to metadataManager.
            return IsPinned(resourceId, relativePath, new Dictionary<string, ResourceMetadata>());
        }

        public bool IsPinned(string resourceId, string relativePath, IDictionary<string, ResourceMetadata> cachedMetadata)
        {
            if (!IsFavoritesSyncEnabled)
            {
                return false;
            }

            if (favoriteDataStorage.ContainsKey(resourceId))
            {
                return true;
            }

            // If the item is in a favorited folder assume it is pinned as well
            for (var currentParentPath = relativePath; !string.IsNullOrEmpty(currentParentPath); currentParentPath = Path.GetDirectoryName(currentParentPath))
            {
                ResourceMetadata metadata;
                // The loop starts at the item's own path and climbs with Path.GetDirectoryName, so
                // "A\B\c.txt" checks "A\B\c.txt", then "A\B", then "A", and stops once an empty
                // parent comes back. The caller's cachedMetadata is tried before metadataManager.
                if (cachedMetadata.TryGetValue(currentParentPath, out metadata) || metadataManager.TryGetValue(currentParentPath, out metadata))
                {
                    if (favoriteDataStorage.ContainsKey(metadata.Id))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public int RefreshFavorites()
        {
            LOG.Debug($"Entering: {System.Reflection.MethodBase.GetCurrentMethod().Name}");

            // Get remote/on-cloud's list of current favs
            var currentFavoritesFromStorageProvider = storageProvider.ListFavorites();

            // Remove all deleted favorites from  favoriteDataStorage
            var remoteIdToFavorite = currentFavoritesFromStorageProvider.ToDictionary(fav => fav.Id, fav => fav);
            // Since "Shared with you" can be removed, we need to remove them from storage as well
            var toRemove = favoriteDataStorage.Values().Where(e => !remoteIdToFavorite.ContainsKey(e.Id));
            // ToDictionary throws if the provider lists the same ID twice, which aborts the
            // refresh before any local change; otherwise every local entry whose ID is absent
            // remotely is removed.
            foreach (FavoriteResource e in toRemove)
            {
                FavoriteResource removed;
                favoriteDataStorage.TryRemove(e.Id, out removed);
            }

            // Update (Add or Remove/ReAdd) with remote's list of fav to keep it current
            foreach (var item in remoteIdToFavorite)
            {
                // AddOrUpdate overwrites existing entries, so changed remote fields replace the
                // local copies.
                favoriteDataStorage.AddOrUpdate(item.Key, item.Value);
            }

            // Always update the refresh time as done with the refresh
            lastFavoritesRefreshTime = timeProvider.UtcNow;
            // After the removals and updates, this count equals the number of distinct remote
            // favorites.
            return favoriteDataStorage.Count;
        }

        public FavoriteResource CreateFavorite(string resourceId, ResourceType type)
        {
            LOG.Debug($"Entering: {System.Reflection.MethodBase.GetCurrentMethod().Name}, " +
                $"resourceId='{resourceId}', type='{type.Description()}'");

            // The provider call comes first, so if it throws, local storage and the overlay stay
            // untouched; the local entry is keyed by the returned ID.
            var newFav = storageProvider.CreateFavorite(resourceId, type);
            favoriteDataStorage.AddOrUpdate(newFav.Id, newFav);
            RefreshOverlayIcon(newFav.Path);

            return newFav;
        }

        public void DeleteFavorite(string resourceId, ResourceType type)
        {
            LOG.Debug($"Entering: {System.Reflection.MethodBase.GetCurrentMethod().Name}, " +
                $"resourceId='{resourceId}', type='{type.Description()}'");

            storageProvider.DeleteFavorite(resourceId, type);
            FavoriteResource removed;
            // The overlay is refreshed only when a local entry existed, using that entry's stored
            // path.
            if (favoriteDataStorage.TryRemove(resourceId, out removed))
            {
                RefreshOverlayIcon(removed.Path);
            }
        }

        private void RefreshOverlayIcon(string relativePath)
        {
            // The stored path is relative, so it is converted to the mount-drive path before the
            // native notification.
            nativeOperations.FileOrFolderUpdated(pathConverter.ToMountDrivePath(relativePath));
        }
    }
}
