/*
 * Persists the refresher state, made up of the previous favorite ids and the per-folder hashes, to
 * one JSON file. Each change through the PreviousFavoriteIds setter, AddOrUpdateFolderHash or
 * KeepOnlyFolderBy rewrites the whole file, and PreLoadFromLocalStorage reads it back. Reads and
 * writes pass a per-instance lock object to AppSettingsUtil. A failed read or write is logged and
 * the file is deleted, while the in-memory state stays in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IxbeRex.Settings;
using IxbeRex.Util;
using log4net;
using Newtonsoft.Json;

namespace RenvaLia.Cache
{
    public class FavoriteResourceRefresherStoragePersistedJson : FavoriteResourceRefresherStorageInMemory, IFavoriteResourceRefresherStorage
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(FavoriteDataStoragePersistedJson));
        private readonly string jsonStoragePath;
        private readonly object configurationLock = new object();

        public FavoriteResourceRefresherStoragePersistedJson(string jsonStoragePath)
        {
            this.jsonStoragePath = jsonStoragePath;
        }

        /// <inheritdoc />
        public override void PreLoadFromLocalStorage()
        {
            FavoriteResourceRefresherConfig config = SafeReadJsonFromFile(this.jsonStoragePath);
            if (config != null)
            {
                // Assigning through base uses the in-memory setter, so loading does not save again
                // immediately; the loaded set replaces the default empty one.
                base.PreviousFavoriteIds = config.PreviousFavoriteIds;
                foreach (KeyValuePair<string, string> kv in config.PreviousFavoriteFolders)
                {
                    // Calling base keeps each loaded hash from triggering a file rewrite.
                    base.AddOrUpdateFolderHash(kv.Key, kv.Value);
                }
            }
        }

        /// <inheritdoc />
        public override ISet<string> PreviousFavoriteIds
        {
            // Only the setter is overridden; reads fall through to the base auto-property.
            set
            {
                base.PreviousFavoriteIds = value;
                this.SafeSaveJsonToFile();
            }
        }

        /// <inheritdoc />
        public override void AddOrUpdateFolderHash(string folderId, string folderHash)
        {
            base.AddOrUpdateFolderHash(folderId, folderHash);
            this.SafeSaveJsonToFile();
        }

        /// <inheritdoc />
        public override void KeepOnlyFolderBy(Func<string, bool> folderIdSelector)
        {
            base.KeepOnlyFolderBy(folderIdSelector);
            // Saves even when the filter removed nothing.
            this.SafeSaveJsonToFile();
        }

        private void SafeSaveJsonToFile()
        {
            try
            {
                AppSettingsUtil.SetWithLock(this.configurationLock, () =>
                {
                    // Both collections are passed by reference, so the config shares them with
                    // this instance.
                    var config = new FavoriteResourceRefresherConfig(this.PreviousFavoriteIds, this.previousFavoriteFolders);
                    AppSettingsUtil.Save(config, this.jsonStoragePath);
                });
            }
            catch (Exception e)
            {
                LOG.Error("Failed to save offline resources information to disk", e);
                // The file is deleted after a failed save, so the next PreLoadFromLocalStorage may
                // find nothing to load.
                Files.TryDeleteFile(this.jsonStoragePath);
            }
        }

        internal FavoriteResourceRefresherConfig SafeReadJsonFromFile(string path)
        {
            try
            {
                return AppSettingsUtil.GetWithLock(this.configurationLock, () =>
                {
                    return JsonConvert.DeserializeObject<FavoriteResourceRefresherConfig>(File.ReadAllText(path));
                });
            }
            catch (Exception e)
            {
                // Any read or parse failure caught here removes the file and returns null, which
                // the loader skips.
                LOG.Error("Failed to read offline resources information to disk", e);
                Files.TryDeleteFile(path);
                return null;
            }
        }

        internal class FavoriteResourceRefresherConfig : BaseConfiguration
        {
             // Serialized into json
            public ISet<string> PreviousFavoriteIds;
            public IDictionary<string, string> PreviousFavoriteFolders;

            /// <summary>
            /// Because this is the only constructor, Newtonsoft.Json binds JSON properties to these
            /// parameters by name when deserializing.
            /// </summary>
            public FavoriteResourceRefresherConfig(ISet<string> previousFavoriteIds, IDictionary<string, string> previousFavoriteFolders)
            {
                this.PreviousFavoriteIds = previousFavoriteIds;
                this.PreviousFavoriteFolders = previousFavoriteFolders;
            }
        }
    }
}
