using C5;
using System;
using System.Collections.Generic;
using EvmeLor;
using IxbeRex.Util;

namespace RenvaLia.Util
{
    /// <summary>
    /// Leverage HashedLinkedList in C5 collections to implement a LRU cache. As opposed
    /// to the thread-safe C5LRUCache, this class leverages a lock to perform synchronization.
    /// This has a closer performance to the SequencedHashSet implementation of LRU cache.
    /// </summary>

    public class C5LRUCache<K, V> : IDisposable where K : class
    {
        public readonly int Capacity;
        private readonly HashedLinkedList<CacheItem> linkedList;

        public C5LRUCache(int capacity) : this(capacity, null)
        {
        }

        private readonly object cacheLock = new object();

        public C5LRUCache(int capacity, EqualityComparer<K> keyEqualityComparer)
        {
            this.Capacity = capacity;
            if (keyEqualityComparer != null)
            {
                linkedList = new HashedLinkedList<CacheItem>(new CacheItemEqualityComparer(keyEqualityComparer));
            }

            else
            {
                linkedList = new HashedLinkedList<CacheItem>();
            }
        }

        public bool TryFind(K key, out V value)
        {
            Profiler.BeforeLock();
            lock (cacheLock)
            {
                Profiler.AfterLock();
                var item = new CacheItem(key, default(V));

                CacheItem result;

                var found = linkedList.Remove(item, out result);
                if (found)
                {
                    linkedList.InsertFirst(result);
                    value = result.Value;
                }
                else
                {
                    value = default(V);
                }

                return found;
            }
        }
        public int Count
        {
            get
            {
                Profiler.BeforeLock();
                lock (cacheLock)
                {
                    Profiler.AfterLock();
                    return linkedList.Count;
                }
            }
        }

        public void AddOrUpdate(K key, V value)
        {
            Profiler.BeforeLock();
            lock (cacheLock)
            {
                Profiler.AfterLock();
                var item = new CacheItem(key, value);
                if (linkedList.Remove(item) == false)
                {
                    // Cache is full
                    if (linkedList.Count >= Capacity)
                    {
                        //Evict LRU item
                        linkedList.RemoveLast();
                    }
                }
                linkedList.InsertFirst(item);
            }
        }

        /// <summary>
        /// Add a given cache onto this cache.
        /// </summary>
        public void AddRange(C5LRUCache<K, V> data)
        {
            var entries = data.BackwardsEntries();
            Profiler.BeforeLock();
            lock (cacheLock)
            {
                Profiler.AfterLock();
                foreach (var entry in entries)
                {
                    AddOrUpdate(entry.Key, entry.Value);
                }
            }
        }

        public bool Evict(K key)
        {
            Profiler.BeforeLock();
            lock (cacheLock)
            {
                Profiler.AfterLock();
                var item = new CacheItem(key, default(V));
                return linkedList.Remove(item);
            }
        }

        public void EvictRange(ISet<K> keys)
        {
            Profiler.BeforeLock();
            lock (cacheLock)
            {
                Profiler.AfterLock();
                if (keys != null)
                {
                    foreach (K key in keys)
                    {
                        Evict(key);
                    }
                }
            }
        }

        public void Clear()
        {
            Profiler.BeforeLock();
            lock (cacheLock)
            {
                Profiler.AfterLock();
                linkedList.Clear();
            }
        }

        public void Dispose()
        {
            linkedList.Dispose();
        }

        /// <summary>
        /// *NOT* THREAD SAFE. Use this method only after locking it here.
        /// </summary>
        private CacheItem[] BackwardsEntries()
        {
            Profiler.BeforeLock();
            lock (cacheLock)
            {
                Profiler.AfterLock();
                return linkedList.Backwards().ToArray();
            }
        }

        private class CacheItem
        {
            public readonly K Key;
            public readonly V Value;

            public CacheItem(K key, V value)
            {
                Key = Objects.RequireNonNull(key);
                Value = value;
            }

            public override bool Equals(object obj)
            {
                var other = obj as CacheItem;
                if (other == null)
                {
                    return false;
                }

                // priority is to synchronize the cache so don't lock the value object
                return Key.Equals(other.Key);
            }

            public override int GetHashCode()
            {
                // priority is to synchronize the cache so don't lock the value object
                return Key.GetHashCode();
            }
        }

        /// <summary>
        /// Compare two Cache Items only based on their paths
        /// </summary>
        private class CacheItemEqualityComparer : EqualityComparer<CacheItem>
        {
            private readonly EqualityComparer<K> keyEqualityComparer;

            public CacheItemEqualityComparer(EqualityComparer<K> keyEqualityComparer)
            {
                this.keyEqualityComparer = Objects.RequireNonNull(keyEqualityComparer);
            }

            public override bool Equals(CacheItem x, CacheItem y)
            {
                return keyEqualityComparer.Equals(x.Key, y.Key);
            }

            public override int GetHashCode(CacheItem obj)
            {
                return keyEqualityComparer.GetHashCode(obj.Key);
            }
        }
    }
}
