using System;
using RenvaLia.Data;
using RenvaLia.FeatureManager;
using RenvaLia.FileSystem;
using RenvaLia.Reference;
using RenvaLia.StorageProvider;
using RenvaLia.Sync;
using RenvaLia.Util;
using IxbeRex;
using IxbeRex.Metrics;
using IxbeRex.Native;
using IxbeRex.Settings;
using IxbeRex.Util;

namespace RenvaLia.Cache
{
    /// <summary>
    /// Collects the parts of the cache and builds it with <see cref="CacheManagerFactory"/>, taking the cache's
    /// folders from <see cref="Constants"/> and its settings from the options.
    /// </summary>
    public class CacheManagerBuilder
    {
        private Options options;
        private string mountPoint;
        private IDatabaseProvider databaseProvider;
        private IStorageProvider storageProvider;
        private IJournal journal;
        private IJournalChangeReferenceManager journalChangeManager;
        private IReferenceManager<long> referenceManager;
        private LockManager lockManager;
        private PathValidator pathValidator;
        private INativeOperations nativeOperations;
        private IAvailabilityTracker availabilityTracker;
        private IFeatureManager featureManager;
        private IMetricsReporter metricsReporter;
        private IThrottleManager favoriteRefresherThrottleManager;
        private IFileSystemOperations fileSystemOperations;

        public CacheManagerBuilder WithOptions(Options options) { this.options = options; return this; }
        public CacheManagerBuilder WithMountPoint(string mountPoint) { this.mountPoint = mountPoint; return this; }
        public CacheManagerBuilder WithDatabaseProvider(IDatabaseProvider databaseProvider) { this.databaseProvider = databaseProvider; return this; }
        public CacheManagerBuilder WithStorageProvider(IStorageProvider storageProvider) { this.storageProvider = storageProvider; return this; }
        public CacheManagerBuilder WithJournal(IJournal journal) { this.journal = journal; return this; }
        public CacheManagerBuilder WithJournalChangeManager(IJournalChangeReferenceManager journalChangeManager) { this.journalChangeManager = journalChangeManager; return this; }
        public CacheManagerBuilder WithReferenceManager(IReferenceManager<long> referenceManager) { this.referenceManager = referenceManager; return this; }
        public CacheManagerBuilder WithLockManager(LockManager lockManager) { this.lockManager = lockManager; return this; }
        public CacheManagerBuilder WithPathValidator(PathValidator pathValidator) { this.pathValidator = pathValidator; return this; }
        public CacheManagerBuilder WithNativeOperations(INativeOperations nativeOperations) { this.nativeOperations = nativeOperations; return this; }
        public CacheManagerBuilder WithAvailabilityTracker(IAvailabilityTracker availabilityTracker) { this.availabilityTracker = availabilityTracker; return this; }
        public CacheManagerBuilder WithFeatureManager(IFeatureManager featureManager) { this.featureManager = featureManager; return this; }
        public CacheManagerBuilder WithMetricsReporter(IMetricsReporter metricsReporter) { this.metricsReporter = metricsReporter; return this; }
        public CacheManagerBuilder WithFavoriteRefresherThrottleManager(IThrottleManager throttleManager) { favoriteRefresherThrottleManager = throttleManager; return this; }
        public CacheManagerBuilder WithFileSystemOperations(IFileSystemOperations fileSystemOperations) { this.fileSystemOperations = fileSystemOperations; return this; }

        public ICacheManager Build(out IPathConverter pathConverter, out IMetadataManager metadataManager,
            out IFavoriteDataManager favoriteDataManager, out GarbageCollector gc, out IHardLinkManager hardLinkManager,
            out IFileRecoverManager fileRecoverManager, out IAsyncFetchFolderManager fetchFolderManager)
        {
            return CacheManagerFactory.Create(Constants.CACHE_DATA_PATH, Constants.BACKUP_APP_DATA_PATH,
                Constants.RECOVERED_FILES_PATH, mountPoint, options.CleanStart, options.CleanCache,
                options.IsFavoritesSyncEnabled, options.LongPathSupportedFeature, () => AppSettings.CleanStart = true,
                databaseProvider, TimeSpan.FromMinutes(options.NonAccessedTimeToLiveMin),
                TimeSpan.FromSeconds(options.FolderMetadataTimeToLiveSec), storageProvider, journal, journalChangeManager,
                referenceManager, lockManager, pathValidator, metricsReporter, RetryStrategies.DEFAULT_READ_RETRY_STRATEGY,
                RetryStrategies.DEFAULT_WRITE_RETRY_STRATEGY, DefaultTimeProvider.INSTANCE, nativeOperations,
                fileSystemOperations, availabilityTracker, options.MetadataCacheMaxSize, featureManager,
                favoriteRefresherThrottleManager, out pathConverter, out metadataManager, out favoriteDataManager, out gc,
                out hardLinkManager, out fileRecoverManager, out fetchFolderManager);
        }
    }
}
