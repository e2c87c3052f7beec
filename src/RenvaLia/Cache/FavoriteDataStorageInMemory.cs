/*
 * Keeps favorites in a ConcurrentDictionary keyed by resource id and implements
 * IFavoriteDataStorage without any persistence. The dictionary is protected and the mutators are
 * virtual, so FavoriteDataStoragePersistedJson can reuse this storage and write it to disk after
 * each change. PreLoadFromLocalStorage does nothing here.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using RenvaLia.Cache.Model;

namespace RenvaLia.Cache
{
    public class FavoriteDataStorageInMemory : IFavoriteDataStorage
    {
        /// <summary>
        /// ConcurrentDictionary
        /// Key = id of favorite
        /// Value = favorite
        /// </summary>
        protected readonly ConcurrentDictionary<string, FavoriteResource> idToFavorite;

        public FavoriteDataStorageInMemory()
        {
            this.idToFavorite = new ConcurrentDictionary<string, FavoriteResource>();
        }

        /// <inheritdoc />
        public virtual void PreLoadFromLocalStorage()
        {
            // No Op
        }

        /// <inheritdoc />
        public virtual void AddOrUpdate(string resourceId, FavoriteResource value)
        {
            // The indexer inserts or overwrites, so adding the same id twice keeps only the last
            // value.
            this.idToFavorite[resourceId] = value;
        }

        /// <inheritdoc />
        public virtual bool TryRemove(string resourceId, out FavoriteResource value)
        {
            // Returns false, with value left at its default, when the id is absent.
            var success = this.idToFavorite.TryRemove(resourceId, out value);
            return success;
        }

        /// <inheritdoc />
        public int Count => this.idToFavorite.Count;

        /// <inheritdoc />
        public bool ContainsKey(string resourceId)
        {
            return this.idToFavorite.ContainsKey(resourceId);
        }

        /// <inheritdoc />
        public IEnumerable<FavoriteResource> Values()
        {
            return this.idToFavorite.Values;
        }
    }
}
