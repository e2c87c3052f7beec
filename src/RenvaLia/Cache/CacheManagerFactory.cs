using System;
using System.IO;
using RenvaLia.Data;
using RenvaLia.Data.Models;
using RenvaLia.Cache.Exceptions;
using RenvaLia.Cache.Model;
using RenvaLia.FeatureManager;
using RenvaLia.FileSystem;
using RenvaLia.Reference;
using RenvaLia.StorageProvider;
using RenvaLia.Sync;
using RenvaLia.Util;
using EvmeLor;
using IxbeRex.Metrics;
using IxbeRex.Native;
using IxbeRex.Settings;
using IxbeRex.Util;
using log4net;
using FeatureFetcher = RenvaLia.FeatureManager.FeatureFetcher;

namespace RenvaLia.Cache
{
    /// <summary>
    /// Static factory that knows how to create the cache manager(s). This must always be called
    /// if you want to use the cache manager or related functionality. The creation is staggered into several steps
    /// depending on the Background app's needs.
    /// </summary>
    public static class CacheManagerFactory
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CacheManagerFactory));
        public static readonly string HARD_LINKS_METHOD = "HardLinks";
        public static readonly string CLEAN_UP_METRIC = "Cleanup";

        /// <summary>
        /// Create a cache manager.
        /// </summary>
        /// <param name="cacheDataPath"></param>
        /// <param name="backupAppDataPath"></param>
        /// <param name="recoveredFilesPath"></param>
        /// <param name="mountPoint"></param>
        /// <param name="isCleanStart"></param>
        /// <param name="isCleanCache"></param>
        /// <param name="isFavoritesSyncEnabled"></param>
        /// <param name="nonAccessedTimeToLiveCutoff"></param>
        /// <param name="storeForceCleanStart"></param>
        /// <param name="databaseProvider"></param>
        /// <param name="folderCacheDuration"> Time before we need to go to the server to refresh folder data.</param>
        /// <param name="storageProvider"></param>
        /// <param name="journal"></param>
        /// <param name="journalChangeManager"></param>
        /// <param name="refManager"></param>
        /// <param name="lockManager"></param>
        /// <param name="pathValidator"></param>
        /// <param name="metricsReporter"></param>
        /// <param name="readRetryStrategy"></param>
        /// <param name="writeRetryStrategy"></param>
        /// <param name="timeProvider"></param>
        /// <param name="nativeOperations"> Native Operations to interact with OSX/Windows</param>
        /// <param name="fileSystemOperations"> File System Operations to query the OS FileSystem</param>
        /// <param name="availabilityTracker"></param>
        /// <param name="cacheMaxSize">Maximum amount of bytes allowed on cache.</param>
        /// <param name="featureManager">A featureManager reader (Holds the feature state).</param>
        /// <param name="favoriteRefresherAndAsynFolderFetchThrottleManager">A throttle manager to manage the api calls initiated from
        /// favorite refresher and async folder fetch </param>
        /// <param name="pathConverter">A path converter.</param>
        /// <returns></returns>
        internal static ICacheManager Create(string cacheDataPath, string backupAppDataPath, string recoveredFilesPath, string mountPoint, bool isCleanStart,
            bool isCleanCache, bool? isFavoritesSyncEnabled,bool? longPathSupported, Action storeForceCleanStart, IDatabaseProvider databaseProvider,
            TimeSpan nonAccessedTimeToLiveCutoff, TimeSpan folderCacheDuration, IStorageProvider storageProvider, IJournal journal,
            IJournalChangeReferenceManager journalChangeManager, IReferenceManager<long> refManager, LockManager lockManager,
            PathValidator pathValidator, IMetricsReporter metricsReporter, RetryStrategy readRetryStrategy,
            RetryStrategy writeRetryStrategy, ITimeProvider timeProvider, INativeOperations nativeOperations,
            IFileSystemOperations fileSystemOperations, IAvailabilityTracker availabilityTracker, int cacheMaxSize, IFeatureManager featureManager, IThrottleManager favoriteRefresherAndAsynFolderFetchThrottleManager,
            out IPathConverter pathConverter,
            out IMetadataManager metadataManager, out IFavoriteDataManager favoriteDataManager,
            out GarbageCollector gc, out IHardLinkManager hardLinkManager, out IFileRecoverManager fileRecoverManager,
            out IAsyncFetchFolderManager fetchFolderManager)
        {
            var cachePath = Path.Combine(cacheDataPath, "cache");
            var linksPath = Path.Combine(cacheDataPath, "links");
            var hardLinksCleanupRequired = journal.IsEmpty();

            // Cache Clean Start is true when we clean the metadata, and on the FetchContent after the first synced.
            // For this is not clean the cache path, should prevent the AV scanning.
            var shouldCleanCache = isCleanStart || (isCleanCache && hardLinksCleanupRequired);
            // Links Clean start is true if cache is cleared
            var shouldCleanHardLinks = isCleanStart || hardLinksCleanupRequired;

            if (shouldCleanCache)
            {
                try
                {
                    // Adding "\\?\" prefix for long path support
                    if (longPathSupported.GetValueOrDefault(false))
                    {
                        cacheDataPath = @"\\?\" + cacheDataPath;
                    }

                    Cleanup(cacheDataPath, fileSystemOperations, databaseProvider);
                    CleanBackupAppRoot(backupAppDataPath, fileSystemOperations);
                }
                catch (Exception e)
                {
                    if (isCleanStart)
                    {
                        storeForceCleanStart();
                    }
                    throw new UnableToCleanWorkingDirectoryException("Aborting cache cleanup", e);
                }
            }

            Directories.Create(cachePath, shouldCleanCache);
            try
            {
                Directories.Create(linksPath, shouldCleanHardLinks);
            }
            catch (Exception e)
            {
                LOG.Error("Error occurred while trying to clean up hard links folder, " +
                          $"doHardLinksCleanup: {shouldCleanHardLinks}", e);
                try
                {
                    // Fire a metric to help us quantify increased numbers of accumulating hard-links.
                    metricsReporter.CreateReport(HARD_LINKS_METHOD).AddFailure(CLEAN_UP_METRIC, e);
                }
                catch (Exception me)
                {
                    LOG.Error("Error occurred while emitting exception metric", me);
                }
            }

            // We dont need to clean up the recovered files folder
            Directories.Create(recoveredFilesPath, false);

            var p1 = new PathConverter(mountPoint, cachePath, nativeOperations);
            var p2 = new PathConverter(mountPoint, @"\\?\" + cachePath, nativeOperations);

            pathConverter = p1;
            var reversePathConverter = p2;
            if (longPathSupported.GetValueOrDefault(false))
            {
                pathConverter = p2;
                reversePathConverter = p1;
            }

            var rootFolderMetadata = storageProvider.GetRootFolderMetadata();
            var rootFolderResourceMetaData = new ResourceMetadata.Builder(timeProvider)
                .SetId(rootFolderMetadata.Id)
                .SetCreatedDate(rootFolderMetadata.CreatedDate)
                .SetLastUpdatedDate(rootFolderMetadata.LastUpdatedDate)
                .SetType(ResourceType.FOLDER)
                .SetState(ResourceState.PLACEHOLDER).Build();

            if (featureManager.IsFeatureEnabled(FeatureManager.FeatureFetcher.FeatureName.UseTransactionalMetadataManager))
            {
                LOG.Info($"Using MetadataManager -> MetadataManagerTransactional");
                metadataManager = new MetadataManagerTransactional(rootFolderResourceMetaData, timeProvider,
                                                                   databaseProvider, pathConverter, reversePathConverter, cacheMaxSize, featureManager);
            }
            else
            {
                LOG.Info($"Using MetadataManager -> MetadataManager");
                metadataManager = new MetadataManager(timeProvider, databaseProvider, rootFolderResourceMetaData, pathConverter, reversePathConverter, cacheMaxSize);
            }

            IFavoriteDataStorage favStorage = featureManager.IsFeatureEnabled(FeatureManager.FeatureFetcher.FeatureName.PersistFavoritesData) ?
                                                                                                                (IFavoriteDataStorage)new FavoriteDataStoragePersistedJson(System.IO.Path.Combine(cacheDataPath, "favorite-data.json"))
                                                                                                                : new FavoriteDataStorageInMemory();
            favStorage.PreLoadFromLocalStorage();
            favoriteDataManager = new FavoriteDataManager(metadataManager, storageProvider, timeProvider, pathConverter,
                nativeOperations, favStorage, isCleanStart, isFavoritesSyncEnabled);
            gc = new GarbageCollector(pathConverter, metadataManager, refManager, 
                favoriteDataManager, nativeOperations, availabilityTracker, nonAccessedTimeToLiveCutoff);
            hardLinkManager = new HardLinkManager(linksPath, pathConverter, nativeOperations);
            fileRecoverManager = new FileRecoverManager(hardLinkManager, recoveredFilesPath, gc,
                metadataManager, pathConverter, featureManager, metricsReporter, longPathSupported);
            fetchFolderManager = new FeatureControlledFetchFolderManager(folderCacheDuration, metadataManager, storageProvider, lockManager, refManager,
                                                    journalChangeManager, fileRecoverManager, featureManager, pathConverter, pathValidator, metricsReporter, readRetryStrategy, nativeOperations,
                                                    timeProvider, favoriteRefresherAndAsynFolderFetchThrottleManager);

            // Return CacheManager after everything is ready,
            // so that the calling classes share the same instances from Factory
            return new CacheManager(pathConverter, hardLinkManager,
                storageProvider, metadataManager, journalChangeManager, refManager, lockManager, gc, 
                nativeOperations, fileSystemOperations, metricsReporter, readRetryStrategy, writeRetryStrategy, fileRecoverManager, fetchFolderManager,
                featureManager, timeProvider, favoriteRefresherAndAsynFolderFetchThrottleManager);
        }

        /// <summary>
        /// Prepare the data directory for use.
        /// This works by making the filesystem think it is empty by doing two
        /// renames, then dropping the database and deleting the moved cache
        /// folder.
        /// This way we will leave no stale data, even if we crash in the middle,
        /// all we could have is orphaned temporary files.
        /// </summary>
        private static void Cleanup(string cacheDataPath, IFileSystemOperations fsOperations, IDatabaseProvider databaseProvider)
        {
            // Find a safe path to rename to
            string tempPathPrefix;
            var movedPath = Paths.GetNextAvailablePath(cacheDataPath, out tempPathPrefix);

            // First make the cache folder see it as an empty folder
            fsOperations.MoveFolder(cacheDataPath, movedPath);

            // Then drop the entire database
            try
            {
                using (Profiler.Measure("cacheDataPath", cacheDataPath, "targetPath", movedPath,
                    null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
                    "Cleanup.Database.ResourceMetdata.RemoveRange"))
                {
                    using (var con = databaseProvider.GetConnection())
                    {
                        con.ResourceMetadata.RemoveRange(con.ResourceMetadata);
                        con.SaveChanges();
                    }
                }
            }
            catch
            {
                // Undo our fake cleanup on any failure
                fsOperations.MoveFolder(movedPath, cacheDataPath);

                throw;
            }

            var parent = Path.GetDirectoryName(cacheDataPath);

            using (Profiler.Measure("cacheDataPath", cacheDataPath, "targetPath", movedPath,
                null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
                "Cleanup.EnumerateDirectories"))
            {
                // Delete all fake cleaned up directories, both the one we just renamed, and any stale ones,
                // which are identified by the rename prefix
                foreach (var d in Directory.EnumerateDirectories(parent, tempPathPrefix))
                {
                    Functions.RunSafely(() => fsOperations.DeleteFolderIfPresent(d), true);
                }
            }
        }

        /// <summary>
        /// Cleanup Backup App root folder before starting Sync,
        /// this prevent Backup App data from polluting disk space.
        /// </summary>
        /// <param name="backupAppDataPath"></param>
        /// <param name="fsOperations"></param>
        private static void CleanBackupAppRoot(string backupAppDataPath, IFileSystemOperations fsOperations)
        {
            LOG.Info($"Cleaning up Backup App Data folder at: {backupAppDataPath}");
            fsOperations.DeleteFolderIfPresent(backupAppDataPath);
        }
    }
}
