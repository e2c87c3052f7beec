/*
 * Holds, in memory only, the set of previously seen favorite ids and a map from folder id to the
 * folder hash stored at that folder's last sync. The mutators are virtual so the JSON-persisted
 * subclass can save after each change. PreLoadFromLocalStorage does nothing here.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvaLia.Cache
{
    public class FavoriteResourceRefresherStorageInMemory : IFavoriteResourceRefresherStorage
    {
        /// <inheritdoc />
        public virtual ISet<string> PreviousFavoriteIds { get; set; } = new HashSet<string>();

        /// <summary>
        /// Dictionary&lt;Id of a folder, Hash for the folder the last time we synced it&gt;
        /// </summary>
        protected Dictionary<string, string> previousFavoriteFolders;

        public FavoriteResourceRefresherStorageInMemory()
        {
            this.previousFavoriteFolders = new Dictionary<string, string>();
        }

        /// <inheritdoc />
        public virtual void PreLoadFromLocalStorage()
        {
            // No Op
        }

        /// <inheritdoc />
        public virtual void AddOrUpdateFolderHash(string folderId, string folderHash)
        {
            // Overwrites any hash already stored for the folder.
            this.previousFavoriteFolders[folderId] = folderHash;
        }

        /// <inheritdoc />
        public virtual void KeepOnlyFolderBy(Func<string, bool> folderIdSelector)
        {
            // Builds a new dictionary instead of removing entries in place; for example {a: h1, b:
            // h2} filtered by id == "a" leaves {a: h1}.
            this.previousFavoriteFolders = this.previousFavoriteFolders
                .Where(kv => folderIdSelector(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        /// <inheritdoc />
        public bool TryGetFolderHash(string folderId, out string folderHash)
        {
            return this.previousFavoriteFolders.TryGetValue(folderId, out folderHash);
        }
    }
}
