/*
 * Declares favorites management: a sync-enabled flag, a refresh that returns an int, the time
 * since the last refresh, favorite and pinned checks by resource id and relative path (optionally
 * against supplied metadata), and listing, creating and deleting favorites.
 */
using System;
using System.Collections.Generic;
using RenvaLia.Cache.Model;
using RenvaLia.Data;
using RenvaLia.Util;
using IxbeRex.Util;
using log4net;

namespace RenvaLia.Cache
{
    public interface IFavoriteDataManager
    {
        bool IsFavoritesSyncEnabled { get; set; }
        int RefreshFavorites();
        TimeSpan IntervalSinceLastFavoritesRefresh();
        bool IsFavorite(string resourceId);
        bool IsPinned(string resourceId, string relativePath);
        bool IsPinned(string resourceId, string relativePath, IDictionary<string, ResourceMetadata> cachedMetadata);
        List<FavoriteResource> GetFavorites();
        FavoriteResource CreateFavorite(string resourceId, ResourceType type);
        void DeleteFavorite(string resourceId, ResourceType type);
    }
}
