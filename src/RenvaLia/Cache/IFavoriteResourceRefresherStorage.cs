/*
 * Storage contract for favorite refresh state: the set of previous favorite ids and a map from
 * folder id to hash, with preload, filtering and lookup.
 */
using System;
using System.Collections.Generic;

namespace RenvaLia.Cache
{
    public interface IFavoriteResourceRefresherStorage
    {
        /// <summary>
        /// Implementations should populate in-memory storage.
        /// </summary>
        void PreLoadFromLocalStorage();

        ISet<string> PreviousFavoriteIds { get; set; }

        void AddOrUpdateFolderHash(string folderId, string folderHash);

        void KeepOnlyFolderBy(Func<string, bool> folderIdSelector);

        bool TryGetFolderHash(string folderId, out string folderHash);
    }
}
