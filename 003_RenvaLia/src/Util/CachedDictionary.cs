using RenvaLia.Sync;
using IxbeRex.Util;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

namespace RenvaLia.Util
{
    /// <summary>
    /// This class caches the computed values [thought for an expensive transformation of key -> value]
    /// for a specific caching duration. Once the caching ends, we access the source again 
    /// to recompute it. Internally this stores it in a dictionary. Consumers can pass in the getter function
    /// to compute the value piped into this dictionary.
    /// </summary>
    public class CachedDictionary<K, V>
    {
        // This value determines how often the garbage collection happens
        private const int DEFAULT_GC_PERIOD_HOURS = 12;

        private readonly object dictionaryLock = new object();

        /// <summary>
        /// Duration for which the computed value for a key wil remain in the cache
        /// </summary>
        private readonly TimeSpan cachingDuration;

        /// <summary>
        /// This is the lambda passed in which will compute the value
        /// </summary>
        private readonly Func<K, V, V> getter;

        /// <summary>
        /// Dictionary used to store the cached values.
        /// </summary>
        private readonly Dictionary<K, CachedEntity<V>> dictionary;

        /// <summary>
        /// Provide access to TimeProvider to enable testing
        /// </summary>
        private readonly ITimeProvider timeProvider;

        /// <summary>
        /// A Timer object to control the garbage collection frequency
        /// </summary>
        private Timer gcTimer;

        /// <summary>
        /// Creates an instance of cached dictionary and performs the initialization
        /// </summary>
        public static CachedDictionary<K, V> CreateInstance(
            Func<K, V, V> getter,
            TimeSpan cachingDuration,
            ITimeProvider timeProvider = null)
        {
            // Instances come only from here, so every dictionary has its sweep timer started after
            // it is fully constructed.
            var cachedDictionary = new CachedDictionary<K, V>(
                getter, 
                cachingDuration, 
                timeProvider ?? DefaultTimeProvider.INSTANCE);
            cachedDictionary.LaunchGc();
            return cachedDictionary;
        }

        /// <summary>
        /// Constructor to create a Cached Dictionary.
        /// </summary>
        private CachedDictionary(Func<K, V, V> getter,
            TimeSpan cachingDuration,
            ITimeProvider timeProvider)
        {
            this.getter = getter;
            this.cachingDuration = cachingDuration;
            this.timeProvider = timeProvider;
            lock (dictionaryLock) 
            {
                this.dictionary = new Dictionary<K, CachedEntity<V>>();
            }
        }

        /// <summary>
        /// Method to perform the GC routine via a continuous timer thread.
        /// </summary>
        private void LaunchGc()
        {
            // create a timer thread with period set to DEFAULT_GC_PERIOD_HOURS
            TimeSpan garbageCollectionPeriod = TimeSpan.FromHours(DEFAULT_GC_PERIOD_HOURS);
            // The first sweep happens 12 hours after creation and then every 12 hours; between
            // sweeps, invalid entries stay in memory. The field keeps the timer referenced.
            this.gcTimer = new Timer(
                (state) => { CleanUpExpiredEntries(); },
                null,
                garbageCollectionPeriod,
                garbageCollectionPeriod);
        }

        /// <summary>
        /// Returns the value of provided key. If the key's value has expired,
        /// it is again computed by calling the getter function.
        /// </summary>
        public V Get(K key)
        {
            CachedEntity<V> cachedEntity;
            lock (dictionaryLock)
            {
                // Only lookup and insertion happen under the lock. Concurrent callers for the same
                // key share one CachedEntity.
                if (!dictionary.TryGetValue(key, out cachedEntity))
                {
                    dictionary[key] = cachedEntity = new CachedEntity<V>(
                        cachingDuration, 
                        (currentValue) =>
                        {
                            // The getter receives the key and the entity's current value, so it
                            // can build on the previous result.
                            return getter(key, currentValue);
                        }, 
                        timeProvider);
                }
            }

            // Read outside the lock, so a slow getter for one key does not block access to the
            // dictionary for other keys.
            return cachedEntity.Value;
        }

        /// <summary>
        /// This method is used by the GC thread to purge all invalid entries.
        /// </summary>
        public void CleanUpExpiredEntries()
        {
            lock (dictionaryLock)
            {
                // Materialised with ToList before removal, because a Dictionary cannot be modified
                // while it is being enumerated.
                var validEntries = dictionary.Where(
                    (pair) => { return pair.Value.IsInvalid(); })
                    .ToList();
                foreach (var entry in validEntries)
                {
                    dictionary.Remove(entry.Key);
                }
            }
        }

        public int GetCountOfCachedValues()
        {
            lock (dictionaryLock)
            {
                return dictionary.Count;
            }
        }
    }
}
