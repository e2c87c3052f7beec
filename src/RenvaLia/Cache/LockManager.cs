/*
 * Takes and releases document locks through the storage provider and records each result per
 * document id. IsLocked and TryGet answer from that local map without calling the provider.
 */
using RenvaLia.Cache.Model;
using RenvaLia.StorageProvider;
using IxbeRex.Util;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace RenvaLia.Cache
{
    public class LockManager
    {
        /* Underlying persistence file (Remote) */
        private readonly IStorageProvider storageProvider;

        /// <summary>
        /// Entries are never removed; unlocking stores an empty value instead.
        /// </summary>
        private readonly IDictionary<string, Optional<ResourceLock>> idToLockMap = new ConcurrentDictionary<string, Optional<ResourceLock>>();

        public LockManager(IStorageProvider storageProvider)
        {
            this.storageProvider = storageProvider;
        }

        public void Lock(string documentId)
        {
            Update(documentId, Optional.of(storageProvider.Lock(documentId)));
        }

        public void Unlock(string documentId)
        {
            // The provider is called first, so if Unlock throws, the recorded lock stays.
            storageProvider.Unlock(documentId);
            Update(documentId, Optional.empty<ResourceLock>());
        }

        public bool IsLocked(string documentId)
        {
            // Unknown ids and unlocked ones both read as not locked.
            return TryGet(documentId).HasValue;
        }

        public Optional<ResourceLock> TryGet(string documentId)
        {
            if (idToLockMap.TryGetValue(documentId, out var resourceLock))
            {
                return resourceLock;
            }

            return Optional.empty<ResourceLock>();
        }

        public void Update(string documentId, Optional<ResourceLock> resourceLock)
        {
            idToLockMap[documentId] = resourceLock;
        }
    }
}
