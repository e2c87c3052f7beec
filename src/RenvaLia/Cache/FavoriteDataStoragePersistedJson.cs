/*
 * Adds JSON persistence to the in-memory favorites store. Every add or update, and every removal
 * that succeeds, rewrites the whole dictionary to one file, and PreLoadFromLocalStorage reads that
 * file back into memory. Reads and writes pass a per-instance lock object to AppSettingsUtil. A
 * failure to read or write is logged and the file is deleted, while the in-memory data stays as it
 * was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RenvaLia.Cache.Model;
using IxbeRex.Settings;
using IxbeRex.Util;
using log4net;
using Newtonsoft.Json;

namespace RenvaLia.Cache
{
    public class FavoriteDataStoragePersistedJson : FavoriteDataStorageInMemory, IFavoriteDataStorage
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(FavoriteDataStoragePersistedJson));

        private readonly string jsonStoragePath;
        private readonly object configurationLock = new object();

        public FavoriteDataStoragePersistedJson(string jsonStoragePath)
        {
            this.jsonStoragePath = jsonStoragePath;
        }

        /// <inheritdoc />
        public override void PreLoadFromLocalStorage()
        {
            FavoriteDataConfig config = SafeReadJsonFromFile(this.jsonStoragePath);
            if (config != null)
            {
                foreach (KeyValuePair<string, FavoriteResource> kv in config.IdToFavorite)
                {
                    // Calling the base method keeps each loaded entry from rewriting the file that
                    // is being read.
                    base.AddOrUpdate(kv.Key, kv.Value);
                }
            }
        }

        /// <inheritdoc />
        public override void AddOrUpdate(string resourceId, FavoriteResource value)
        {
            base.AddOrUpdate(resourceId, value);
            SafeSaveJsonToFile();
        }

        /// <inheritdoc />
        public override bool TryRemove(string resourceId, out FavoriteResource value)
        {
            var success = base.TryRemove(resourceId, out value);
            // A failed removal changed nothing, so the file is left untouched.
            if (success)
            {
                SafeSaveJsonToFile();
            }
            return success;
        }

        private void SafeSaveJsonToFile()
        {
            try
            {
                AppSettingsUtil.SetWithLock(this.configurationLock, () =>
                {
                    // The config holds a reference to the shared dictionary rather than a copy of
                    // it.
                    FavoriteDataConfig config = new FavoriteDataConfig(this.idToFavorite);
                    AppSettingsUtil.Save(config, this.jsonStoragePath);
                });
            }
            catch (Exception e)
            {
                LOG.Error("Failed to save favorites information to disk", e);
                Files.TryDeleteFile(this.jsonStoragePath);
            }
        }

        internal FavoriteDataConfig SafeReadJsonFromFile(string path)
        {
            try
            {
                return AppSettingsUtil.GetWithLock(this.configurationLock, () =>
                {
                    return JsonConvert.DeserializeObject<FavoriteDataConfig>(File.ReadAllText(path));
                });
            }
            catch (Exception e)
            {
                // On any exception caught here the file is deleted and null is returned, which
                // PreLoadFromLocalStorage treats as nothing to load.
                LOG.Error("Failed to read favorites information to disk", e);
                Files.TryDeleteFile(path);
                return null;
            }
        }

        internal class FavoriteDataConfig : BaseConfiguration
        {
            // Serialized into json
            public IDictionary<string, FavoriteResource> IdToFavorite;

            /// <summary>
            /// Because this is the only constructor, Newtonsoft.Json uses it when deserializing and
            /// matches the idToFavorite parameter to the IdToFavorite JSON property by name.
            /// </summary>
            public FavoriteDataConfig(IDictionary<string, FavoriteResource> idToFavorite)
            {
                this.IdToFavorite = idToFavorite;
            }
        }
    }
}
