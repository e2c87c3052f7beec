using RenvaLia.Data.Models; // IKeyed
using Microsoft.EntityFrameworkCore; // DbSet
using System; // Action, Exception
using System.Linq; // Select, Take, Where, AsQueryable
using System.Runtime.CompilerServices; // CallerMemberName
using System.Collections.Generic; // EqualityComparer, KeyValuePair, Dictionary, IEnumerable
using C5; // HashedLinkedList
using EvmeLor;
using IxbeRex.Util; // Functions, Optional

namespace RenvaLia.Data
{
    // WriteThroughCache will read and write through a in-memory LRU cache that is backed by a database.
    // The in-memory cache will expire when the number of elements grow past maxCacheSize or when the app is closed.
    // WriteThroughCache will read and write-through the data to the database for each function call.
    // It is not important for the db and cache to finish any of their activities atomically.
    // Future function calls will pull in missing elements from the db as needed.
    // This class is Thread Safe.
    public class WriteThroughCache<Model, K, V> where Model : class where K : class where V : class, IKeyed<K>
    {
        // Used as the type to generically convert from Model to DB models using the supplied function delegate.
        private readonly IDatabaseModelConverter<Model, K, V> dbModelConverter;

        // Implements map that is used as the in-memory cache.
        private readonly HashedLinkedList<KeyValuePair<K, V>> linkedList;
        private readonly object writeLock = new object(); // ensures only one thread modifies state at a time

        private readonly int maxCacheSize;
        private readonly string databasePath;
        private readonly DbSet<V> dbSet;

        // Used to save an action that will explicitly make the changes to the DB persistent.
        private readonly Action saveAction;

        public WriteThroughCache(int cacheSize, IDatabaseModelConverter<Model, K, V> dbModelConverter,
             string databasePath, DbSet<V> dbSet, Action saveAction)
        {
            this.maxCacheSize = cacheSize;
            this.databasePath = databasePath;
            this.dbSet = dbSet;
            this.saveAction = saveAction;
            linkedList = new HashedLinkedList<KeyValuePair<K, V>>(new KeyValuePairKeyEquality<K, V>());
            this.dbModelConverter = dbModelConverter;
        }

        // Pre-populates the cache with upto maxCacheSize entries (in whatever order the DB provides).
        public void PreFillInMemoryCache()
        {
            using (EvmeLor.Profiler.Measure())
            {
                // Take the first N entries from the db, add them, then populate the in-memory cache
                Dictionary<K, V> dbCacheMap = dbSet.AsQueryable().Take(maxCacheSize).ToDictionary(e => e.Key);
                linkedList.AddAll(dbCacheMap.Select(dictKeyValue => new KeyValuePair<K, V>(dictKeyValue.Key, dictKeyValue.Value)));
            }
        }

        // Takes the given key and associated Model, adding a new entry (to the db),
        // or updating existing entry with the supplied Model.
        // Either way, the entry will be added or moved to the MRU position of the cache for future queries.
        // If autoSave is true and the database was already updated, saving will have no effect.
        public void Upsert(K key, Model model, bool autoSave = true)
        {
            Profiler.BeforeLock();
            lock (writeLock)
            {
                Profiler.AfterLock("Upsert");

                // First see if it already exists in the DB
                V dbEntry = Execute(db => db.Find(key), invokeMessage: "db.Find(key)");
                if (dbEntry != null)
                {
                    // Already exists -- update and move to MRU pos in linked list.
                    dbModelConverter.Update(dbEntry, model);
                    Execute(db => db.Update(dbEntry), invokeMessage: "db.Update(dbEntry)");
                }
                else
                {
                    // The DbSet is configured to automatically update the cache with the DB-assisgned key on Add().
                    dbEntry = dbModelConverter.Create(key, model);
                    Execute(db => db.Add(dbEntry), invokeMessage: "db.Add(dbEntry)");
                }

                ExecuteSaveAction(autoSave);
                AddToCache(key, dbEntry);
            } // unlock
        }

        public void AddRange(IEnumerable<KeyValuePair<K, V>> entries, bool autoSave = true)
        {
            Profiler.BeforeLock();
            lock (writeLock)
            {
                Profiler.AfterLock("AddRange");

                // Add all of the supplied entries to the database effectively overwriting existing elements with
                // the same key.
                Execute(db => db.AddRange(entries.Select(entry => entry.Value)), invokeMessage: "db.AddRange(entries.Select())");

                ExecuteSaveAction(autoSave);

                // update the cache as well.
                foreach (var entry in entries)
                    AddToCache(key: entry.Key, value: entry.Value);
            } // unlock
        }

        // Gets the mapped Model for the given key.
        public V Find(K key)
        {
            Profiler.BeforeLock();
            lock (writeLock)
            {
                Profiler.AfterLock("Find");

                // if we already have the value, return it
                V dbEntry = null;
                KeyValuePair<K, V> keyValuePair = new KeyValuePair<K, V>(key, default(V));
                if (!linkedList.Find(ref keyValuePair))
                {
                    // re-hydrate from the db and add to the cache.
                    dbEntry = Execute(db => db.Find(key), invokeMessage: "db.Find(key).");
                    if (dbEntry != null)
                        AddToCache(key, dbEntry);
                }
                else
                {
                    // Move to front of LRU queue since it was just touched
                    TouchCacheKey(key);
                    dbEntry = keyValuePair.Value;
                }

                return dbEntry;
            } // unlock
        }

        // Removes the entry mapped to the given key from the cache and the db.
        public void Remove(K key, bool autoSave = true)
        {
            Profiler.BeforeLock();
            lock (writeLock)
            {
                Profiler.AfterLock("Remove");

                // if value exists in the cache, remove from db then cache. Otherwise, first fetch from db.
                V removeEntry;
                if (linkedList.Remove(new KeyValuePair<K, V>(key, default(V)), out KeyValuePair<K, V> keyValuePair))
                {
                    removeEntry = keyValuePair.Value;
                }
                else
                {
                    removeEntry = Execute(db => db.Find(key), invokeMessage: "db.Find(key)");
                }

                if (removeEntry != null)
                {
                    Execute(db => db.Remove(removeEntry), invokeMessage: "db.Remove(key)");
                    ExecuteSaveAction(autoSave);
                }
            } // unlock
        }

        // Removes the given cache entry.
        internal bool Evict(K key)
        {
            return linkedList.Remove(new KeyValuePair<K, V>(key, default(V)));
        }

        // Gets the set of elements satisfying the given predicate.
        public IEnumerable<V> QueryWithPredicate(Func<V, bool> predicate = null)
        {
            Profiler.BeforeLock();
            lock (writeLock)
            {
                Profiler.AfterLock("QueryWithPredicate");

                if (predicate == null)
                    return Execute(db => db.ToList(), invokeMessage: "db.ToList");

                // query db so we return everything, then add them to the cache for future queries
                var entries = Execute(db => db.Where(predicate).ToList(), invokeMessage: "db.Where(predicate).ToList");
                foreach (V entry in entries)
                    AddToCache(entry.Key, entry);

                return entries;
            } // unlock
        }

        // Removes all elements from the cache and DB satisfying the given predicate.
        public void RemoveWithPredicate(Func<V, bool> predicate, bool autoSave = true)
        {
            Profiler.BeforeLock();
            lock (writeLock)
            {
                Profiler.AfterLock("RemoveWithPredicate");

                // query all elements matching the predicate, removing them from the cache and db
                IEnumerable<V> entries = Execute(db => db.Where(predicate).ToList(), invokeMessage: "db.Where(predicate)");
                Execute(db => db.RemoveRange(entries));
                ExecuteSaveAction(autoSave);
                foreach (V entry in entries)
                {
                    K key = entry.Key;
                    linkedList.Remove(new KeyValuePair<K, V>(key, default(V)));
                }
            } // unlock
        }

        // Removes all elements from the cache and DB.
        public void Clear()
        {
            Profiler.BeforeLock();
            lock (writeLock)
            {
                Profiler.AfterLock("Clear");

                // remove all from db
                Execute(db => db.RemoveRange(db), invokeMessage: "db.RemoveRange(db)");

                // Explicitly save the change to make the data persistent
                ExecuteSaveAction(save: true);

                linkedList.Clear();
            } // unlock
        }

        // Gets the number of elements in the cache (for testing purposes).
        internal int CacheCount
        {
            get
            {
                Profiler.BeforeLock();
                lock (writeLock)
                {
                    Profiler.AfterLock("CacheCount");
                    return linkedList.Count;
                }
            }
        }

        // Save all DB changes to disk (for testing purposes)
        public void Save()
        {
            Profiler.BeforeLock();
            lock (writeLock)
            {
                Profiler.AfterLock("Save");
                ExecuteSaveAction(true);
            } // unlock
        }

        // Executes the savde Action delegate if save is true.  Rethrows any exception a SqliteFileNotFoundExceptionis.
        private void ExecuteSaveAction(bool save)
        {
            if (save)
            {
                try
                {
                    saveAction();
                }
                catch (Exception e)
                {
                    DatabaseProviderFactory.TransformDbExceptionIfNeeded(databasePath, e)
                        .IfPresent(ex =>
                        {
                            // Just rethrow any SqliteDatabaseFileNotFoundExceptions so that they can be ignored.
                            throw ex;
                        });
                    
                    throw; // propagate otherwise
                }
            }
        }
        

        private void Execute(Action<DbSet<V>> action, string invokeMessage = null, [CallerMemberName] string callerMethod = "")
        {
            Execute(Functions.ToFunc(action), invokeMessage, callerMethod);
        }

        // Performs the operation in the given function and return the result on the internal DbSet.
        private R Execute<R>(Func<DbSet<V>, R> function, string invokeMessage = null, [CallerMemberName] string callerMethod = "")
        {
            try
            {
                using (EvmeLor.Profiler.Measure(metricName: invokeMessage, methodName: callerMethod))
                    return function(dbSet);
            }
            catch (Exception e)
            {
                // Since we're detached from the context, we just want to extract any Sqlite exceptions and rethrow any file
                // not found exceptions here before it is wrapped by EF as a DbUpdateException.
                DatabaseProviderFactory.TransformDbExceptionIfNeeded(databasePath, e)
                    .IfPresent(ex =>
                    {
                        // Just rethrow any SqliteDatabaseFileNotFoundExceptions so that they can be ignored.
                        throw ex;
                    });

                throw; // propagate otherwise
            }
        }

        // Accesses the given key in the cache, moving it to the MRU position.
        private void TouchCacheKey(K key)
        {
            KeyValuePair<K, V> keyValuePair;

            if (linkedList.Remove(new KeyValuePair<K, V>(key, default(V)), out keyValuePair))
            {
                linkedList.InsertFirst(keyValuePair);
            }
            else
            {
                throw new WriteThroughCacheException("Touch element that doesn't exist " + key);
            }
        }

        // Adds/updates the given key->value to the front of the cache implementing LRU expiration.
        private void AddToCache(K key, V value)
        {
            linkedList.Remove(new KeyValuePair<K, V>(key, default(V)));
            linkedList.InsertFirst(new KeyValuePair<K, V>(key, value));

            // remove the LRU cache item
            if (linkedList.Count > maxCacheSize)
                linkedList.RemoveLast();
        }

        public class WriteThroughCacheException : Exception
        {
            public WriteThroughCacheException(String message) : base(message)
            {
            }
        }
        class KeyValuePairKeyEquality<EqualityK, EqualityV> : EqualityComparer<KeyValuePair<EqualityK, EqualityV>> where EqualityK : class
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
