/*
 * Builds and wires together every long-lived component the drive needs at startup, and hands them
 * to the caller through out parameters. The order matters. The database is backed up and the
 * session folder is recreated first, then availability tracking starts. Stored site and user ids
 * are checked against the new session. A wildcard-scoped feature manager is used until the storage
 * provider signs in; after that it is replaced by one scoped to the user's region and
 * organization. The cache and journal plumbing are then built, metadata is migrated, and
 * references are rebuilt from the journal before leftover entries are replayed or recovered. State
 * is shared through the static Constants.FeatureManager and AppSettings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Threading;
using RenvaLia.Cache;
using RenvaLia.Data;
using RenvaLia.FeatureManager;
using RenvaLia.FeatureManager.FeatureFetcher;
using RenvaLia.Logs;
using RenvaLia.Native;
using RenvaLia.Reference;
using RenvaLia.Restart;
using RenvaLia.StatusMonitor;
using RenvaLia.StorageProvider;
using RenvaLia.StorageProvider.S3;
using RenvaLia.StorageProvider.WorkDocs;
using RenvaLia.StorageProvider.WorkDocs.Auth;
using RenvaLia.Sync;
using RenvaLia.TempFiles;
using RenvaLia.TempFiles.Config;
using RenvaLia.Util;
using RenvaLia.Util.Net;
using RenvaLia.Validator;
using log4net;
using RenvaLia.FileSystem;
using RenvaLia.Metrics;
using IxbeRex;
using IxbeRex.Assets;
using IxbeRex.Exceptions;
using IxbeRex.Metrics;
using IxbeRex.Native;
using IxbeRex.Settings;
using IxbeRex.SystemProperties;
using IxbeRex.User;
using IxbeRex.Util;
using FeatureFetcher = RenvaLia.FeatureManager.FeatureFetcher;

namespace RenvaLia
{
    /// <summary>
    /// Holds no state of its own apart from the logger. Everything Initialize creates is returned
    /// through its out parameters or stored in Constants.FeatureManager.
    /// </summary>
    public static class WorkDriveFramework
    {

        /// <summary>
        /// Method and metric names used by CopyAppDB. The count is 1 when the backup copy succeeds
        /// and 0 when File.Copy throws.
        /// </summary>
        private const string COPY_APP_DB_METRIC_METHOD_NAME = "CopyAppDB";
        private const string COPY_APP_DB_METRIC_NAME        = "DBFileCopied";

        private static readonly ILog LOG = LogManager.GetLogger(typeof(WorkDriveFramework));

        /**
         * This method should contain all the boilerplate code pertaining to constructing the
         * major elements of the Framework and consequentially the Storage Provider and DB Manager
         * for this specific application and binary.
         *
         * It's purpose is to create the necessary instance to get the job done and provide instances
         * to the consumers in the parameters declared as <code>out</code>.
         *
         **/
        public static void Initialize(
            SystemType                                               systemType,
            Options                                                  options,
            AppRestartManager                                        appRestartManager,
            IncidenceLogManager                                      incidenceLogManager,
            IMetricsReporter                                         metricsReporter,
            IxbeRex.Native.INativeOperations                                        nativeOperations,
            ISystemNotification                                      systemNotification,
            List<LocalOnlyDecider>                                   customLocalOnlyDeciders,
            AggregatedAvailabilityTracker                            availabilityTracker,
            PeriodicAvailabilityTracker                              networkAvailabilityTracker,
            bool                                                     identifyLocalOnlyFodler,
            Func<IFeatureManager, IDatabaseProvider>                 databaseProviderFactory,
            Func<IFeatureManager, string>                            mountPointFactory,
            Func<IFeatureManager, IJournal>                          journalFactory,
            Func<IAvailabilityTracker,
                 Tuple<Optional<IOrganizationInfoProvider>,
                       List<IAuthCodeProvider>,
                       List<IRefreshTokenProvider>>>                 providerFactory,
            bool                                                     performCreateDeleteEliding,
            out string                                               mountPoint,
            out ManualSwitchAvailabilityTracker                      manualSwitchAvailabilityTracker,
            out UserInfo                                             userInfo,
            out Optional<IPelriLio>                            logUploadClient,
            out IStorageProvider                                     storageProvider,
            out JournalChangeReferenceManager                        journalChangeManager,
            out IReferenceManager<long>                              refManager,
            out LockManager                                          lockManager,
            out PathValidator                                        pathValidator,
            out IResourceNameValidator                               resourceNameValidator,
            out IPathConverter                                       pathConverter,
            out IMetadataManager                                     metadataManager,
            out IFavoriteDataManager                                 favoriteDataManager,
            out GarbageCollector                                     gc,
            out IHardLinkManager                                     hardLinkManager,
            out IFileRecoverManager                                  fileRecoverManager,
            out IAsyncFetchFolderManager                             fetchFolderManager,
            out IDatabaseProvider                                    databaseProvider,
            out ICacheManager                                        cacheManager,
            out IPermissionsManager                                  permissionsManager,
            out IJournal                                             journal,
            out Func<System.Threading.Timer>                         journalTimerFactory,
            out IJournalReader                                       journalReader,
            out IFeatureManager                                      featureManager,
            out ITempFilesManager                                    tempFilesManager,
            out DriveStatusMonitor                                   driveStatusMonitor)
        {
            CopyAppDB(metricsReporter);
            // Any exception from deleting the session folder propagates out of Initialize, so
            // startup stops here before any tracker is started.
            CreateAppDirectories(metricsReporter);
            CreateTrackersAndAddToAggregatedAvailabilityTracker(options, metricsReporter, availabilityTracker, out manualSwitchAvailabilityTracker);
            availabilityTracker.Start();

            if (options.CleanStart)
            {
                LOG.Debug("CleanStart: Resetting user settings.");
                AppSettings.Reset();
            }

            bool forceRecoverJournalEntries = false;
            // The comparison only happens when both ids are non-empty. For example, options "A"
            // against stored "B" forces recovery and resets settings, while an empty
            // options.SiteId skips the check entirely.
            if (!String.IsNullOrEmpty(options.SiteId) &&
                !String.IsNullOrEmpty(AppSettings.SiteId) &&
                options.SiteId != AppSettings.SiteId)
            {
                forceRecoverJournalEntries = true;
                metricsReporter.RecordCount("ForceRecoverJournalEntries", "SiteIdMismatch", 1);
                LOG.Info("ForceRecoverJournalEntries: SiteId mismatch detected, received(from options): '" +
                         options.SiteId + "', expected(from AppSettings): '" + AppSettings.SiteId + "'");
                LOG.Debug("ForceRecoverJournalEntries: Resetting user settings.");
                AppSettings.Reset();
            }

            // Captured before the storage provider signs in, so it can later be compared with the
            // id of the user who actually signed in.
            var userId = AppSettings.UserId;
            var storageProviderFactory = CreateStorageProviderFactory(options.StorageProvider, metricsReporter);
            // The three tuple items are passed to storageProviderFactory.Create in order:
            // organization info provider, auth code providers, refresh token providers.
            var providers = providerFactory(availabilityTracker);

            var systemFeatureFetcher = new OptionsFeatureFetcher(options);
            // Region "*" and organization "*" are used because the user's region and organization
            // are not known until Create returns userInfo.
            var s3FeatureUpdater = CreateS3FeatureUpdater(systemType, "*", Optional.of("*"), availabilityTracker, metricsReporter);

            Constants.FeatureManager = CreateFeatureManager(options, metricsReporter,
                                                           TimeSpan.FromMinutes(options.FeatureCheckIntervalMinute),
                                                           new IFeatureFetcher[] { s3FeatureUpdater, systemFeatureFetcher });

            AuthMethod authMethod = AuthMethod.LoginV2;

            storageProvider = storageProviderFactory.Create(
                systemNotification,
                options,
                availabilityTracker,
                providers.Item1,
                providers.Item2,
                providers.Item3,
                authMethod,
                out userInfo,
                out logUploadClient,
                out Func<IMetadataManager, LockManager, IxbeRex.Native.INativeOperations, IPathConverter,
                        IFileSystemOperations, IPermissionsManager> permissionsManagerFactory,
                out Func<Optional<IFeatureManager>, IResourceNameValidator> resourceNameValidatorFactory,
                out IAvailabilityTracker storageProviderAvailabilityTracker);

            // From here on, the aggregated availability also reflects the storage provider's own
            // tracker.
            availabilityTracker.Add(storageProviderAvailabilityTracker);

            LOG.Debug($"Region: {userInfo.Region.SystemName}, Organization: {userInfo.OrganizationName}, User: {userInfo.Id}");

            MetricsHelper.UpdateMetricsReporter(userInfo, metricsReporter);

            var hourlyFeatureUpdater = CreateS3FeatureUpdater(systemType, userInfo.Region.SystemName,
                                                             userInfo.OrganizationName, availabilityTracker, metricsReporter);
            featureManager = CreateFeatureManager(options, metricsReporter,
                                                 TimeSpan.FromMinutes(options.FeatureCheckIntervalMinute),
                                                 new IFeatureFetcher[] { hourlyFeatureUpdater, systemFeatureFetcher });

            // The region-scoped feature manager is pushed to every holder of the bootstrap one, so
            // later lookups use the scoped features.
            storageProviderFactory.FeatureManager = featureManager;
            storageProvider.FeatureManager = featureManager;
            networkAvailabilityTracker.FeatureManager = featureManager;
            Constants.FeatureManager = featureManager;

            // Object.Equals also handles a null stored id. A stored null against a signed-in "u1"
            // forces recovery and records 0, since no earlier user existed. A stored "u1" against
            // "u2" records 1.
            if (!Object.Equals(userInfo.Id, userId))
            {
                forceRecoverJournalEntries = true;
                metricsReporter.RecordCount("ForceRecoverJournalEntries", "UserIdMismatch", String.IsNullOrEmpty(userId) ? 0 : 1);
                LOG.Info("ForceRecoverJournalEntries: UserId mismatch detected, received: '" +
                         userInfo.Id + "', expected: '" + userId + "'");
            }

            if (options.CleanStart)
            {
                LOG.Debug("CleanStart: Discarding old cache, hardlinks, and queue");
            }

            journalChangeManager = new JournalChangeReferenceManager();
            refManager = new ReferenceCountSynchronizationManager<long>();
            lockManager = new LockManager(storageProvider);
            pathValidator = new PathValidator(options.MaxPathLength.Value, options.MaxFolderPathLength.Value, options.MaxPathComponentLength.Value, options.PathLengthEvalType.Value);
            resourceNameValidator = resourceNameValidatorFactory(Optional.of(featureManager));
            // The database provider, journal and mount point are all built from the final,
            // region-scoped feature manager.
            databaseProvider = databaseProviderFactory(featureManager);
            journal = journalFactory(featureManager);

            // The journal change manager is subscribed before the cache manager is built and
            // before references are rebuilt. Entries already in the journal are fed to it directly
            // by RecreateReferences.
            journal.EntryAddedEvent += journalChangeManager.EntryAddedEventHandler;
            journal.EntryCompletedEvent += journalChangeManager.EntryCompletedEventHandler;

            mountPoint = mountPointFactory(featureManager);

            // Limits the rate of favorite refresh and async folder fetch, using the
            // transactions-per-second value from options.
            var throttleManager = new ThrottleManager(options.FavRefreshAndAsynFolderFetchTps, DefaultTimeProvider.INSTANCE);
            var defaultFileSystemOperations = DefaultFileSystemOperations.INSTANCE;

            // The builder consumes every dependency created so far and yields seven further
            // managers through the out arguments of Build.
            cacheManager = new CacheManagerBuilder()
                .WithOptions(options)
                .WithMountPoint(mountPoint)
                .WithDatabaseProvider(databaseProvider)
                .WithStorageProvider(storageProvider)
                .WithJournal(journal)
                .WithJournalChangeManager(journalChangeManager)
                .WithReferenceManager(refManager)
                .WithLockManager(lockManager)
                .WithPathValidator(pathValidator)
                .WithNativeOperations(nativeOperations)
                .WithAvailabilityTracker(availabilityTracker)
                .WithFeatureManager(featureManager)
                .WithMetricsReporter(metricsReporter)
                .WithFavoriteRefresherThrottleManager(throttleManager)
                .WithFileSystemOperations(defaultFileSystemOperations)
                .Build(
                    out pathConverter,
                    out metadataManager,
                    out favoriteDataManager,
                    out gc,
                    out hardLinkManager,
                    out fileRecoverManager,
                    out fetchFolderManager
                );

            // fields referenced in lambdas need to be in a local variable first
            var localPathConverter = pathConverter;
            var localJournalChangeManager = journalChangeManager;
            // After each completed journal entry, the shell is told to refresh that item's overlay
            // icon through NotifyToUpdateOverlayIcons.
            journal.EntryCompletedEvent +=
                entry => NotifyToUpdateOverlayIcons(entry, nativeOperations, localPathConverter, localJournalChangeManager);

            // Subscribed to entry-added events only, and given
            // options.MaxTimeElapsedSinceCreationMin.
            var journalEntryEventMetricsManager = new JournalEntryEventMetricsManager(metricsReporter, options.MaxTimeElapsedSinceCreationMin);

            journal.EntryAddedEvent += journalEntryEventMetricsManager.EntryAddedEventHandler;

            // Wraps the provider-specific permissions manager returned by the storage provider's
            // factory.
            permissionsManager = new EnhancedPermissionsManager(
                featureManager, permissionsManagerFactory(metadataManager, lockManager, nativeOperations, pathConverter, defaultFileSystemOperations));
            // The `as` cast gives the handler null when permissionsManager does not implement
            // IEnhancedPermissionsManager.
            var journalReaderResultHandler = new JournalReaderResultHandler(featureManager, permissionsManager as IEnhancedPermissionsManager, incidenceLogManager);

            // Also yields journalTimerFactory through its out argument.
            journalReader = JournalReaderFactory.Create(options, journal, metadataManager, storageProvider, cacheManager,
                                                       refManager, performCreateDeleteEliding, featureManager,
                                                       journalReaderResultHandler, metricsReporter,
                                                       availabilityTracker, out journalTimerFactory);

            bool migratedResourceMetadata;
            try
            {
                LOG.Info($"Migrating resource metadata entries, long path supported='{options.LongPathSupportedFeature}'");
                var uncPrefixMigrationMetricsReport = metricsReporter.CreateReport("UncPrefixMigration");
                // Any exception is logged and only clears the flag, so startup continues with an
                // unmigrated metadata store.
                metadataManager.ExecuteUncPrefixMigration(uncPrefixMigrationMetricsReport);
                migratedResourceMetadata = true;
            }
            catch (Exception exception)
            {
                LOG.Warn("Unable to migrate resource metadata entries", exception);
                migratedResourceMetadata = false;
            }

            // Prefilling requires both a successful migration and the
            // DoNotPreFillMetadataManagerCache feature being off.
            if (migratedResourceMetadata && !featureManager.IsFeatureEnabled(FeatureFetcher.FeatureName.DoNotPreFillMetadataManagerCache))
            {
                metadataManager.PreFillInMemoryCache(metricsReporter.CreateReport("PreFillMetadataManagerCache"));
            }

            // Rebuilt before any replay or recovery, so entries left over from the previous run
            // hold their references while they are handled.
            RecreateReferences(journal.GetAllEntries(), refManager, journalChangeManager);

            // Copies are made into locals because out parameters cannot be captured in a lambda.
            // Recovery runs inside MetricsUtils.Instrument under the name "local".
            if (forceRecoverJournalEntries)
            {
                LOG.Info("ForceRecoverJournalEntries: Recovering journal entries");
                var metricsReport = metricsReporter.CreateReport("ForceRecoverJournalEntries");
                var localMetadataManager = metadataManager;
                var localFileRecoverManager = fileRecoverManager;
                var localJournal = journal;
                var localCacheManager = cacheManager;
                var localFeatureManager = featureManager;
                MetricsUtils.Instrument(metricsReport, "local", () => 
                    JournalReaderFactory.RecoverRemainingJournalMessages(localMetadataManager, localFileRecoverManager,
                                                            localJournal, localCacheManager, performCreateDeleteEliding,
                                                            localFeatureManager, metricsReporter, availabilityTracker,
                                                            systemNotification, RecoveryReason.RecoveryJournalOnLogout), false);
            }

            // Startup processing runs after a crash during journal processing, or whenever
            // SkipJournalProcessingOnStartup is off, but only while the drive is available. For
            // example, with the skip feature on and no crash, processing is skipped; after a crash
            // it runs even with the skip feature on.
            bool jrDisableJournalProcessingCacheManager = featureManager.IsFeatureEnabled(FeatureFetcher.FeatureName.SkipJournalProcessingOnStartup);
            if ((appRestartManager.StartingAfterAJournalProcessingCrash() || !jrDisableJournalProcessingCacheManager) && availabilityTracker.IsAvailable())
            {
                if (journal.GetAllEntries().Count > 0)
                {
                    systemNotification.ShowNotification(StringResources.Message_Synchronizing_Documents);
                    systemNotification.SetText(Optional.of(StringResources.Message_Synchronizing_Documents));
                    // Full processing through the journal reader needs migrated metadata. Without
                    // it, entries are only recovered.
                    if (migratedResourceMetadata)
                    {
                        JournalReaderFactory.ProcessRemainingJournalMessages(
                            journalReader, journalChangeManager, refManager, metadataManager, fileRecoverManager,
                            journal, cacheManager, performCreateDeleteEliding, featureManager,
                            metricsReporter, availabilityTracker, systemNotification,
                            RecoveryReason.RecoveryJournal);
                    }
                    else
                    {
                        JournalReaderFactory.RecoverRemainingJournalMessages(metadataManager, fileRecoverManager,
                                                                journal, cacheManager, performCreateDeleteEliding,
                                                                featureManager, metricsReporter,
                                                                availabilityTracker, systemNotification,
                                                                RecoveryReason.RecoveryJournal);
                    }
                    systemNotification.SetText(Optional.empty<String>());
                }
            }

            // The temp-files manager and status monitor come last, built from the final feature
            // manager.
            tempFilesManager = CreateTempFilesManager(options, availabilityTracker, featureManager, customLocalOnlyDeciders,
                                                      identifyLocalOnlyFodler, metricsReporter);
            driveStatusMonitor = CreateDriveStatusMonitor(featureManager, cacheManager, journalReader,
                                                          journalReaderResultHandler, options.MaxEventNotifyIntervalMin, metricsReporter);
        }
        
        /// <summary>
        /// Delete and DeleteFolder entries produce no overlay update. For every other action, the
        /// update for the entry's mount-drive path is passed to
        /// journalChangeManager.ExecuteUnlessIsReferenced, wrapped in Functions.RunSafely with no
        /// message.
        /// </summary>
        private static void NotifyToUpdateOverlayIcons(JournalEntry entry, IxbeRex.Native.INativeOperations nativeOperations, IPathConverter pathConverter, JournalChangeReferenceManager journalChangeManager)
        {
            if (entry.Action == Actions.Delete ||
                entry.Action == Actions.DeleteFolder)
                return;

            Functions.RunSafely(() =>
                journalChangeManager.ExecuteUnlessIsReferenced(entry.CurrentPath,
                    () => nativeOperations.FileOrFolderUpdated(pathConverter.ToMountDrivePath(entry.CurrentPath))),
                Optional.empty<String>(), false);
        }

        /// <summary>
        /// Replays the persisted journal into the in-memory reference structures, which start empty
        /// on each run.
        /// </summary>
        private static void RecreateReferences(
            IList<JournalEntry> entries, IReferenceManager<long> refManager,
            JournalChangeReferenceManager journalChangeManager)
        {
            LOG.Info("Reconstructing references using journal entries... " + entries.Count.ToString() + " entries to process.");

            if (entries.Count > 0)
            {
                // Uses the last entry's MessageId as the counter's starting value, so message ids
                // continue from the existing journal rather than restarting.
                JournalEntry.SetMessageCounter(entries[entries.Count - 1].MessageId);
                LOG.Info("Starting MessageId set to: " + entries[entries.Count - 1].MessageId.ToString());
            }

            foreach (var e in entries)
            {
                // Only Update and Move entries take a reference, keyed by FileId.Value with
                // ReferenceId and a value factory returning 0L. Every entry, whatever its action,
                // is passed to the change manager's added handler.
                if (e.Action == Actions.Update || e.Action == Actions.Move)
                {
                    refManager.TakeReference(e.FileId.Value, e.ReferenceId, () => 0L);
                }

                journalChangeManager.EntryAddedEventHandler.Invoke(e);
            }
            LOG.Info("Finished reconstructing references.");
        }

        private static void CreateAppDirectories(IMetricsReporter metricsReporter)
        {
            try
            {
                // Deletes and recreates the session folder, passing the wait time from Constants
                // and 250 as arguments.
                Directories.DeleteIfPresentAndCreate(Constants.SESSION_DATA_PATH, Constants.DELETE_FOLDER_WAIT_TIME, 250);
            } catch (WDDirectoryNotDeletedException wddException) {
                LOG.Error("Session folder failed to delete", wddException);
                metricsReporter.RecordCount("SessionFolder", "FolderDeleteFailed", 1);
                // Rethrown after logging and recording the metric, so Initialize fails when the
                // session folder cannot be deleted.
                throw;
            }
            // Logs and cache folders are created, never deleted, so their existing contents
            // remain.
            Directories.Create(Constants.LOGS_PATH, false);
            Directories.Create(Constants.CACHE_DATA_PATH, false);

        }

        private static void CreateTrackersAndAddToAggregatedAvailabilityTracker(Options options, IMetricsReporter metricsReporter, AggregatedAvailabilityTracker aggregatedTracker, out ManualSwitchAvailabilityTracker manualSwitchAvailabilityTracker)
        {
            // Its initial state comes from options.CleanStart and options.OnlineStatus. It is
            // returned to the caller through the out parameter.
            manualSwitchAvailabilityTracker = new ManualSwitchAvailabilityTracker(options.CleanStart, options.OnlineStatus);
            // The kill-switch tracker's path is chosen by build type, and
            // Constants.KILL_SWITCH_CHECK_DELAY is passed for both timing arguments.
            aggregatedTracker
                .Add(new PeriodicAvailabilityTracker(new KillSwitchAvailabilityDecider(Constants.KILL_SWITCH_PATHS[Constants.BUILD_TYPE]), Constants.KILL_SWITCH_CHECK_DELAY, Constants.KILL_SWITCH_CHECK_DELAY))
                .Add(manualSwitchAvailabilityTracker);
        }

        /// <summary>
        /// Maps the configured provider type to a factory. Any type other than WorkDocs or S3
        /// throws ArgumentException, which aborts Initialize.
        /// </summary>
        private static IStorageProviderFactory CreateStorageProviderFactory(StorageProviderType storageProviderType, IMetricsReporter metricsReporter)
        {
            IStorageProviderFactory storageProviderFactory;

			switch (storageProviderType)
			{
				case StorageProviderType.WorkDocs:
                    storageProviderFactory = new WorkDocsStorageProviderFactory("BELLATIAWorkDocsDriveClient", metricsReporter);
					break;
				case StorageProviderType.S3:
                    storageProviderFactory = new S3StorageProviderFactory();
					break;
				default:
					throw new ArgumentException("Unable to create the storage provider, type=" + storageProviderType);
			}

            return storageProviderFactory;
        }

        /// <summary>
        /// Builds an HTTP feature fetcher. The file name pattern is chosen by build type, and
        /// feature-config.json under APP_DATA_PATH is passed as the configuration file name.
        /// </summary>
        private static IFeatureFetcher CreateS3FeatureUpdater(SystemType systemType, string regionName, Optional<string> organizationName, AggregatedAvailabilityTracker availabilityTracker, IMetricsReporter metricsReporter)
        {
            var fileNamePattern = Constants.FEATURE_MANAGER_PATHS[Constants.BUILD_TYPE];
            var featureConfigFileName = Path.Combine(Constants.APP_DATA_PATH, "feature-config.json");
            return new HttpFeatureFetcher(
                systemType,
                Constants.BUILD_TYPE, Constants.VERSION,
                regionName, organizationName, availabilityTracker,
                featureConfigFileName, fileNamePattern,
                metricsReporter
                );
        }

        /// <summary>
        /// When the feature manager is disabled, a NullFeatureManager is returned and no
        /// subscriptions are made, so the metrics reporter settings are left unchanged.
        /// </summary>
        private static IFeatureManager CreateFeatureManager(Options options, IMetricsReporter metricsReporter,
                                                            TimeSpan featureCheckInterval,
                                                            params IFeatureFetcher[] featureFetchers)
        {
            if (options.DisableFeatureManager)
            {
                return new NullFeatureManager();
            }
            var featureManager = new FeatureManager.FeatureManager(featureCheckInterval, metricsReporter, featureFetchers);
            featureManager.Initialize();

            featureManager.SubscribeEvents(FeatureFetcher.FeatureName.LimitPendingMetricCount,
                (s, e) => { metricsReporter.SetLimitMaximumPendingEntries(true); },
                (s, e) => { metricsReporter.SetLimitMaximumPendingEntries(false); });
            metricsReporter.SetLimitMaximumPendingEntries(featureManager.IsFeatureEnabled(FeatureFetcher.FeatureName.LimitPendingMetricCount));

            // Only a CompoundMetricsReporter gets the circular buffer toggle. Its current state is
            // applied immediately, as for the pending-entry limit.
            var compoundMetricsReporter = metricsReporter as CompoundMetricsReporter;
            if (compoundMetricsReporter != null)
            {
                featureManager.SubscribeEvents(FeatureFetcher.FeatureName.EnableCircularBufferMetricsReporter,
                                               (sender, e) => compoundMetricsReporter.
                                                   CircularBufferMetricsReporterFeatureChanged(true),
                                               (sender, e) => compoundMetricsReporter.
                                                   CircularBufferMetricsReporterFeatureChanged(false));
                compoundMetricsReporter.
                    CircularBufferMetricsReporterFeatureChanged(featureManager.
                                                                    IsFeatureEnabled(FeatureFetcher.FeatureName.EnableCircularBufferMetricsReporter));
            }

            return featureManager;
        }

        private static ITempFilesManager CreateTempFilesManager(Options options, IAvailabilityTracker networkAvailabilityTracker, IFeatureManager featureManager, List<LocalOnlyDecider> customLocalOnlyDeciders, bool identifyLocalOnlyFodler, IMetricsReporter metricsReporter)
        {
            // The remote config fetcher gets the build-type path, a request timeout from options
            // and the availability tracker. A static fetcher is built from the bundled resource.
            var tempFilesConfigFetcher = new HttpTempFilesConfigFetcher(Constants.TEMP_FILES_CONFIG_PATHS[Constants.BUILD_TYPE], 
                                                                         options.TempFilesConfigRequestTimeoutSec, networkAvailabilityTracker);

            var staticTempFilesConfigFetcher = new StaticTempFilesConfigFetcher(FileResources.TempFilesConfig);

            // Both fetchers go to the config manager, with a cache lifetime of
            // options.TempFilesConfigCacheTTLMin minutes and null as the last argument.
            var tempFilesConfigManager = new TempFilesConfigManager(tempFilesConfigFetcher, staticTempFilesConfigFetcher, TimeSpan.FromMinutes(options.TempFilesConfigCacheTTLMin), null);

            return new TempFilesManager(tempFilesConfigManager, featureManager, customLocalOnlyDeciders, identifyLocalOnlyFodler, metricsReporter);

        }

        private static DriveStatusMonitor CreateDriveStatusMonitor(IFeatureManager featureManager,
                                                                   ICacheManager cacheManager,
                                                                   IJournalReader journalReader,
                                                                   IJournalReaderResultHandler journalReaderResultHandler,
                                                                   int maxEventNotifyIntervalMin,
                                                                   IMetricsReporter metricsReporter)
        {
            var driveStatusMonitor = new DriveStatusMonitor(featureManager, metricsReporter, TimeSpan.FromMinutes(maxEventNotifyIntervalMin));
            // With sync notifications disabled, the monitor is still created and returned but has
            // nothing registered with it.
            if (!featureManager.IsFeatureEnabled(FeatureFetcher.FeatureName.DisableSyncNotifications))
            {
                driveStatusMonitor.Register(cacheManager);
                driveStatusMonitor.Register(journalReader);
                driveStatusMonitor.Register(journalReaderResultHandler);
            }

            return driveStatusMonitor;
        }

        /// <summary>
        /// Runs inside Functions.RunSafely. A File.Copy failure records the metric as 0 and is
        /// rethrown into RunSafely.
        /// </summary>
        private static void CopyAppDB(IMetricsReporter metricsReporter)
        {
            Functions.RunSafely(() =>
            {
                // Nothing is copied when no database exists yet.
                if (!File.Exists(Constants.DB_FILE_PATH))
                {
                    return;
                }

                // An existing backup is never overwritten, so the backup keeps the first copy
                // made.
                if (File.Exists(Constants.DB_BACKUP_FILE_PATH))
                {
                    return;
                }

                try
                {
                    File.Copy(Constants.DB_FILE_PATH, Constants.DB_BACKUP_FILE_PATH);
                    metricsReporter.RecordCount(COPY_APP_DB_METRIC_METHOD_NAME, COPY_APP_DB_METRIC_NAME, 1);
                }
                catch (Exception)
                {
                    metricsReporter.RecordCount(COPY_APP_DB_METRIC_METHOD_NAME, COPY_APP_DB_METRIC_NAME, 0);
                    throw;
                }
            }, true);
        }
    }
}
