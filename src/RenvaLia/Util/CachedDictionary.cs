using IxbeRex.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RenvaLia.Util
{
    /// <summary>
    /// Offers synchronized access to cached entities.
    /// </summary>
    /// <typeparam name="K">the type of the key</typeparam>
    /// <typeparam name="V">the type of the value</typeparam>
    public class CachedDictionary<K, V>
    {
        /// <summary>
        /// Get never removes entries, so expired ones remain until this 12-hour sweep removes them.
        /// </summary>
        private const int DEFAULT_GC_PERIOD_HOURS = 12;

        private readonly TimeSpan cachingDuration;
        private readonly Func<K, V, V> getter;
        private readonly Dictionary<K, CachedEntity<V>> dictionary;
        private readonly ITimeProvider timeProvider;
        private readonly object dictionaryLock = new object();
        /// <summary>
        /// Holding the timer in a field keeps it referenced, so it is not collected while the
        /// dictionary is alive.
        /// </summary>
        private Timer gcTimer;

        /// <summary>
        /// Create an instance using default time provider
        /// </summary>
        /// <param name="getter">supplies caching entries</param>
        /// <param name="cachingDuration">the caching window for cached entries</param>
        public static CachedDictionary<K, V> CreateInstance(Func<K, V, V> getter,
                                                            TimeSpan cachingDuration,
                                                            ITimeProvider timeProvider = null)
        {
            // The constructor is private, so every instance is created here and gets a GC timer. A
            // null time provider falls back to DefaultTimeProvider.INSTANCE.
            var newInstance = new CachedDictionary<K, V>(getter, cachingDuration, timeProvider ?? DefaultTimeProvider.INSTANCE);
            newInstance.LaunchGc();
            return newInstance;
        }

        /// <summary>
        /// Create an instance with the given time provider
        /// </summary>
        /// <param name="getter">supplies caching entries</param>
        /// <param name="cachingDuration">the caching window for cached entries</param>
        /// <param name="timeProvider">provides access to the current time</param>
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
        /// Create a timer to scan periodically
        /// </summary>
        private void LaunchGc()
        {
            var period = TimeSpan.FromHours(DEFAULT_GC_PERIOD_HOURS);
            // The first sweep runs one period after creation, then every 12 hours. The callback
            // runs on a thread-pool thread, which is why the sweep takes the lock.
            gcTimer = new Timer(state => { CleanUpExpiredEntries(); }, null, period, period);
        }
        /// <summary>
        /// Get or create an entry with the given key, cached with the currently set duration
        /// </summary>
        /// <param name="key">the key of the entry</param>
        /// <returns>the current cached value</returns>
        public V Get(K key)
        {
            CachedEntity<V> cachedEntry;

            lock (dictionaryLock)
            {
                // The entry is created under the lock, so concurrent Gets for the same key share
                // one CachedEntity.
                if (!dictionary.TryGetValue(key, out cachedEntry))
                {
                    // The getter receives the key and the current value, so a refresh can build on
                    // the previous value.
                    dictionary[key] = cachedEntry = new CachedEntity<V>(cachingDuration,
                        currentValue => getter(key, currentValue),
                        timeProvider);
                }
            }
            // Value is read after the lock is released, so producing one key's value does not hold
            // the dictionary lock.
            return cachedEntry.Value;
        }

        public void CleanUpExpiredEntries()
        {
            lock (dictionaryLock)
            {
                // ToList snapshots the expired pairs first. Removing from a Dictionary while
                // enumerating it throws InvalidOperationException.
                foreach (var keyToEntry in dictionary.Where(pair => pair.Value.IsInvalid()).ToList())
                {
                    dictionary.Remove(keyToEntry.Key);
                }
            }
        }

        public int GetCountOfCachedValues()
        {
            lock (dictionaryLock)
            {
                // The count includes expired entries not yet swept.
                return dictionary.Count;
            }
        }
    }
}
