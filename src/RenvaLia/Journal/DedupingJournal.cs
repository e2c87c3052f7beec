using System;
using System.Collections.Generic;
using RenvaLia.FeatureManager;
using RenvaLia.Sync;
using EvmeLor;
using IxbeRex.Metrics;
using log4net;

namespace RenvaLia.Journal
{
    public class DedupingJournal : IJournal
    {
        internal const string METRICS_NAME = "DedupingJournal";

        private static readonly ILog LOG = LogManager.GetLogger(typeof(DedupingJournal));

        private readonly MetricsReport metricsReport;
        private readonly int maxCacheSize;
        private readonly IFeatureManager featureManager;
        private readonly IJournal delegateJournal;
        private readonly CacheFactory cacheFactory;

        private static readonly ICache<JournalEntry> NULL_CACHE = new NullCache<JournalEntry>();
        private volatile ICache<JournalEntry> cache;

        public event JournalEntryAddedEventHandler EntryAddedEvent;
        public event JournalEntryCompletedEventHandler EntryCompletedEvent;

        /// <summary>
        /// Journal decorator which prioritizes dedupe. It stores the last {maxCacheSize} entries in the memory and dedups based on them.
        /// For performance reasons, currently the dedupe happens only for the entries which have the 'Action' property as 'Update'. And, as 'Actions' are ordered, it is safe to dedupe based on action 'Update' only. 
        /// </summary>
        /// <param name="maxCacheSize">The max cache size</param>
        /// <param name="featureManager">The Feature Manager</param>
        /// <param name="delegateJournalFactory">Factory to a journal to delegate requested operations and provide storage</param>
        /// <param name="metricsReporter">To report execution metrics</param>
        public DedupingJournal(int maxCacheSize,IFeatureManager featureManager, Func<IJournal> delegateJournalFactory, IMetricsReporter metricsReporter) : this(maxCacheSize,featureManager,delegateJournalFactory,metricsReporter,new CacheFactory(ConcurrentDictionaryCacheFactory)){ }

        internal DedupingJournal(int maxCacheSize, IFeatureManager featureManager, Func<IJournal> delegateJournalFactory, IMetricsReporter metricsReporter, CacheFactory cacheFactory)
        {
            this.maxCacheSize = maxCacheSize;
            this.featureManager = featureManager;
            this.cacheFactory = cacheFactory;
            this.delegateJournal = delegateJournalFactory.Invoke();

            this.delegateJournal.EntryAddedEvent += (e) => EntryAddedEvent?.Invoke(e);
            this.delegateJournal.EntryCompletedEvent += (e) => EntryCompletedEvent?.Invoke(e);

            this.metricsReport = metricsReporter.CreateReport(METRICS_NAME);
            this.RestartCaching();
        }

        public bool AddEntry(JournalEntry entry)
        {
            using (Profiler.Measure())
            {
                /* 
                 * Dedupe feature is enabled only if below criteria with ordered importance is met
                 * 1. Dedupe feature is enabled remotely
                 * 2. The action is Update
                 */
                if (!featureManager.IsFeatureEnabled(FeatureManager.FeatureFetcher.FeatureName.UseDedupingJournal))
                {
                    RestartCaching();
                    return AddEntryToDelegateJournal(entry);
                }

                if (!IsEligibleForCaching(entry.Action))
                {
                    RestartCaching();
                    return AddEntryToDelegateJournal(entry);
                }

                if (IsInTheCache(entry))
                {
                    LOG.Info($"Deduped entry: {entry}");
                    this.metricsReport.AddCount("Deduped", 1);
                    return false;
                }

                /* Two reasons to restart the cache
                 * 1. Max size threshold is reached. As user is active. Cache must be started again.
                 * 2. Second assumption is that the entry results in an update in the remote service.
                 */
                if (CacheSize >= maxCacheSize)
                {
                    RestartCaching();
                }

                return AddEntryToDelegateJournalAndCache(entry, cache);
            }
        }

        public IList<JournalEntry> GetAllEntries()
        {
            /* User was active till now. Its time to wind down
            * 1. First, stop the caching. This is to ensure that even if new entries arrive they won't get deduped. 
            * 2. Process the remaining entries in the cache*/
            this.metricsReport.AddCount("CacheSize", CacheSize);
            StopCaching();
            var entries = this.delegateJournal.GetAllEntries();
            RestartCaching();
            return entries;
        }

        public bool IsEmpty()
        {
            return this.delegateJournal.IsEmpty();
        }

        public void Dispose()
        {
            this.delegateJournal.Dispose();
        }

        private bool AddEntryToDelegateJournal(JournalEntry entry)
        {
            this.metricsReport.AddCount("Deduped", 0);
            return this.delegateJournal.AddEntry(entry);
        }

        private static ICache<JournalEntry> ConcurrentDictionaryCacheFactory()
        {
            return new ConcurrentDictionaryCache<JournalEntry>(e => $"{e.CurrentPath}_{e.FileId}");
        }
        
        internal void RestartCaching()
        {
            this.cache = cacheFactory();
        }

        private int CacheSize => this.cache.Size;
        private bool IsInTheCache(JournalEntry entry) => this.cache.Contains(entry);
       
        private bool AddEntryToDelegateJournalAndCache(JournalEntry entry, ICache<JournalEntry> currentCache)
        {
            var result = AddEntryToDelegateJournal(entry);
            // Only after successfully adding entry to delegateJournal, caching must be done.
            currentCache.Add(entry);
            return result;
        }
        
        internal void StopCaching()
        {
            this.cache = NULL_CACHE;
        }

        //This is so that dedupe feature can be easily extended to other actions if needed later.
        internal bool IsEligibleForCaching(Actions action)
        {
            return action == Actions.Update;
        }
    }

    internal class ConcurrentDictionaryCache<V> : ICache<V>
    {
        private readonly System.Func<V, string> hasher;
        protected readonly System.Collections.Concurrent.ConcurrentDictionary<string, V> cache;

        public ConcurrentDictionaryCache(System.Func<V, string> hasher)
        {
            this.hasher = hasher;
            this.cache = new System.Collections.Concurrent.ConcurrentDictionary<string, V>();
        }

        public int Size => this.cache.Count;

        public void Add(V v)
        {
            cache[hasher(v)] = v;
        }

        public bool Contains(V v)
        {
            return cache.ContainsKey(hasher(v));
        }
    }

    internal class NullCache<V> : ICache<V>
    {
        public int Size => 0;
        public void Add(V v)
        {
        }

        public bool Contains(V v)
        {
            return false;
        }
    }
}
