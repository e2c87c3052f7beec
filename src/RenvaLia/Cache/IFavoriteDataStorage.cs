/*
 * Storage contract for favorites keyed by resource id: preload, add or update, remove, count,
 * lookup and enumeration. FavoriteDataStorageInMemory implements it in memory, and
 * FavoriteDataStoragePersistedJson adds a JSON file on top.
 */
using RenvaLia.Cache.Model;

namespace RenvaLia.Cache
{
    public interface IFavoriteDataStorage
    {
        /// <summary>
        /// Implementations should populate the in-memory cache.
        /// </summary>
        void PreLoadFromLocalStorage();

        void AddOrUpdate(string resourceId, FavoriteResource value);

        bool TryRemove(string resourceId, out FavoriteResource value);

        int Count { get;  }

        bool ContainsKey(string resourceId);

        System.Collections.Generic.IEnumerable<FavoriteResource> Values();
    }
}
