using C5;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace RenvaLia.Data
{
    public class WriteThroughCache<K, V> where K : class where V : class
    {
        private readonly object writeLock;
        private readonly HashedLinkedList<KeyValuePair<K, V>> linkedList;
        private readonly DbSet<V> dbSet;
        private readonly Action saveAction;
        private readonly Func<V, K> keySelector;
        private readonly int maxCacheSize;

        public class WriteThroughCacheException : Exception
        {
            public WriteThroughCacheException(string message) : base(message)
            {
            }
        }

        public WriteThroughCache(int cacheSize, DbSet<V> dbSet, Func<V, K> keySelector, Action saveAction)
        {
            this.writeLock = new object();
            this.maxCacheSize = cacheSize;
            this.dbSet = dbSet;
            this.saveAction = saveAction;
            this.keySelector = keySelector;
            var initialCacheEntries = dbSet.Take(cacheSize).ToDictionary(keySelector);
            this.linkedList = new HashedLinkedList<KeyValuePair<K, V>>(new KeyValuePairKeyEquality<K, V>());
            // It's not sorted but it's better than nothings
            this.linkedList.AddAll(initialCacheEntries.Select(dictKeyValue => new KeyValuePair<K, V>(dictKeyValue.Key, dictKeyValue.Value)));
        }

        public void Add(K key, V value, bool autoSave = true)
        {
            lock (writeLock)
            {
                if (autoSave)
                {
                    dbSet.Add(value);
                    saveAction();
                }
                else
                {
                    dbSet.Add(value);
                }
                this.AddToCache(key, value);
            }
        }

        public void AddRange(IEnumerable<KeyValuePair<K, V>> entries, bool autoSave = true)
        {
            lock (writeLock)
            {
                dbSet.AddRange(entries.Select(entry => entry.Value));
                if (autoSave)
                {
                    saveAction();
                }
                // make sure cache has them
                foreach (var enumeratedKeyValuePair in entries)
                {
                    this.AddToCache(enumeratedKeyValuePair.Key, enumeratedKeyValuePair.Value);
                }
            }
        }

        public void Update(K key, V value, bool autoSave = true)
        {
            lock (writeLock)
            {
                dbSet.Update(value);
                if (autoSave)
                {
                    saveAction();
                }
                this.AddToCache(key, value);
            }
        }

        public V Find(K key)
        {
            lock (writeLock)
            { 
                V value = default(V);
                var keyValuePair = new KeyValuePair<K, V>(key, default(V));
                if (!this.linkedList.Find(ref keyValuePair))
                {
                    value = dbSet.Find(key);
                    if (value != null)
                    {
                        this.AddToCache(key, value);
                    }
                }
                else
                {
                    TouchCacheKey(key);
                    value = keyValuePair.Value;
                }
                return value;
            }
        }

        /// <summary>
        /// Removes item from cache and database
        /// </summary>
        /// <param name="key"></param>
        /// <param name="autoSave"></param>
        public void Remove(K key, bool autoSave = true)
        {
            lock (writeLock)
            {
                V value;
                KeyValuePair<K, V> removedRecord;
                if (this.linkedList.Remove(new KeyValuePair<K, V>(key, default(V)), out removedRecord))
                {
                    value = removedRecord.Value;
                } else { 
                    // find it in the db (do not cache)
                    value = dbSet.Find(key);
                }
                if (value != null)
                {
                    dbSet.Remove(value);
                    if (autoSave)
                    {
                        saveAction();
                    }
                }
            }
        }

        /// <summary>
        /// Query the database with an optional predicate
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public IEnumerable<V> QueryWithPredicate(Func<V, bool> predicate = null)
        {
            lock (writeLock)
            {
                if (predicate == null)
                {
                    return dbSet.ToList();
                }
                else
                {
                    var results = dbSet.Where(predicate).ToList();
                    foreach (var enumeratedKeyValuePair in results)
                    {
                        this.AddToCache(this.keySelector(enumeratedKeyValuePair), enumeratedKeyValuePair);
                    }
                    return results;
                }
            }
        }

        /// <summary>
        /// Remove from the database and drop the matching entries from the cache
        /// </summary>
        /// <param name="predicate"></param>
        public void RemoveWithPredicate(Func<V, bool> predicate, bool autoSave = true)
        {
            lock (writeLock)
            {
                var entries = dbSet.Where(predicate).ToList();
                dbSet.RemoveRange(entries);
                if (autoSave)
                {
                    saveAction();
                }
                foreach (var entry in entries)
                {
                    var key = this.keySelector(entry);
                    // remove from cache
                    this.linkedList.Remove(new KeyValuePair<K, V>(key, default(V)));
                }
            }
        }

        // Remove all entities from table specified in dbSet
        public void Clear()
        {
            lock (writeLock)
            {
                dbSet.RemoveRange(dbSet);
                saveAction();
                // clear the cache
                this.linkedList.Clear();
            }
        }

        // This is useful for testing. We cannot assert directly on the databse
        public int CacheCount
        {
            get
            {
                lock (writeLock)
                {
                    return this.linkedList.Count;
                }
            }
        }
        /// <summary>
        /// Save changes to the database. Auto save does this anyways.
        /// </summary>
        public void Save()
        {
            lock (writeLock)
            {
                saveAction();
            }
        }

        /// <summary>
        /// Moves an existing key-value entry to the front of the linked list
        /// without re-creating it.
        /// </summary>
        /// <param name="key"></param>
        private void TouchCacheKey(K key)
        {
            KeyValuePair<K, V> removedRecord;
            if (this.linkedList.Remove(new KeyValuePair<K, V>(key, default(V)), out removedRecord))
            {
                // Touch the record
                this.linkedList.InsertFirst(removedRecord);
            }
            else
            {
                throw new WriteThroughCacheException($"Touch element that doesnt exist {key}");
            }
        }

        /// <summary>
        /// Adds a pair of key, value to the LRU cache
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        private void AddToCache(K key, V value)
        {
            // Remove the value in the cached linked list
            this.linkedList.Remove(new KeyValuePair<K, V>(key, default(V)));
            // Insert the value in the cached linked list to the front of the list
            this.linkedList.InsertFirst(new KeyValuePair<K, V>(key, value));
            if (this.linkedList.Count > this.maxCacheSize)
            {
                // Remove the least recently used value
                this.linkedList.RemoveLast();
            }
        }

        private class KeyValuePairKeyEquality<EqualityK, EqualityV> : EqualityComparer<KeyValuePair<EqualityK, EqualityV>>
            where EqualityK : class
        {
            public override bool Equals(KeyValuePair<EqualityK, EqualityV> x, KeyValuePair<EqualityK, EqualityV> y)
            {
                return x.Key == null && y.Key == null || x.Key.Equals(y.Key);
            }

            public override int GetHashCode(KeyValuePair<EqualityK, EqualityV> obj)
            {
                return obj.Key.GetHashCode();
            }
        }
    }
}
