using RenvaLia.StorageProvider;
using IxbeRex.Settings;
using CommandLine;
using log4net;
using System;

namespace RenvaLia
{
    /// <summary>
    /// Parses command line arguments for all features enabled in WorkDocs Drive.
    /// </summary>
    public abstract class Options
    {
        private readonly ILog LOG = LogManager.GetLogger(typeof(Options));

        [Option("authToken", Required = false)]
        public string OAuthToken { get; set; }

        [Option("authCode", Required = false)]
        public string OAuthCode { get; set; }

        [Option(
            "storageProvider", 
            Required = false, 
            DefaultValue = StorageProviderType.WorkDocs)]
        // PROVIDER_TYPE_CHANGE_POINT: If you are adding a new storage provider, add a CLI
        // option to choose that provider. The option name should be your provider name.
        // If you need additional CLI parameters, those should go here as well.
        public StorageProviderType StorageProvider { get; set; }

        [Option("siteId", Required = false)]
        public string SiteId { get; set; }

        [Option("s3BucketName", Required = false)]
        public string S3BucketName { get; set; }

        [Option("s3Region", Required = false)]
        public string S3Region { get; set; }

        [Option("s3AccessKey", Required = false)]
        public string S3AccessKey { get; set; }

        [Option("s3SecretKey", Required = false)]
        public string S3SecretKey { get; set; }

        [Option("region", Required = false)]
        public string Region { get; set; }

        [Option("cleanStart", Required = false, DefaultValue = false)]
        public bool CleanStart { get; set; }

        [Option("cleanCache", Required = false, DefaultValue = false)]
        public bool CleanCache { get; set; }

        [Option("onlineStatus", Required = false, DefaultValue = true)]
        public bool? OnlineStatus { get; set; }

        [Option("restartApp", Required = false, DefaultValue = null)]
        public bool? RestartApp { get; set; }

        [Option("restartAppWaitSec", Required = false, DefaultValue = 30)]
        public int RestartAppWaitSec { get; set; } 

        [Option("restartSentinelTTLMin", Required = false, DefaultValue = 5)]
        public int RestartSentinelTTLMin { get; set; }

        [Option("logUploadOnCrash", Required = false, DefaultValue = true)]
        public bool LogUploadOnCrash { get; set; }

        [Option("isDev", Required = false, DefaultValue = false)]
        public bool IsDev { get; set; }

        [Option("readerPeriodSec", Required = false, DefaultValue = 30)]
        public int ReaderPeriodSec { get; set; }

        [Option("gcPeriodMin", Required = false, DefaultValue = 5)]
        public int GarbageCollectionPeriodMin { get; set; }

        [Option("favoriteRefreshPeriodMin", Required = false, DefaultValue = 15)]
        public int FavoriteRefreshPeriodMin { get; set; }

        [Option("enableSyncFavorites", Required = false, DefaultValue = null)]
        public bool? IsFavoritesSyncEnabled { get; set; }

        [Option("nonAccessedTTLMin", Required = false, DefaultValue = 3)]
        public int NonAccessedTimeToLiveMin { get; set; }

        [Option("folderMetadataTTLSec", Required = false, DefaultValue = 60)]
        public int FolderMetadataTimeToLiveSec { get; set; }

        [Option("userProfileTTLMin", Required = false, DefaultValue = 30)]
        public int UserProfileTimeToLiveMin { get; set; }

        [Option("disableFeatureManager", Required = false, DefaultValue = false)]
        public bool DisableFeatureManager { get; set; }

        [Option("featureCheckIntervalMinute", Required = false, DefaultValue = 15)]
        public int FeatureCheckIntervalMinute { get; set; }

        [Option("features", Required = false, DefaultValue = "{}")]
        public string Features { get; set; }

        [Option("enableShareInBrowser", Required = false, DefaultValue = true)]
        public bool EnableShareInBrowser { get; set; }

        [Option("enableSearch", Required = false, DefaultValue = true)]
        public bool EnableSearch { get; set; }

        [Option("enableBackup", Required = false, DefaultValue = false)]
        public bool EnableBackup { get; set; }

        /// <summary>
        /// 30 * 60 = 1800 seconds, i.e. a check every 30 minutes.
        /// </summary>
        [Option("updateCheckIntervalSec", Required = false, DefaultValue = 30 * 60)]
        public int UpdateCheckIntervalSec { get; set; }

        [Option("MetadataCacheMaxSize", Required = false, DefaultValue = 100000)]
        public int MetadataCacheMaxSize { get; set; }

        [Option("DedupingJournalCacheSize", Required = false, DefaultValue = 10000)]
        public int DedupingJournalCacheSize { get; set; }

        [Option("failToPropagate", Required = false, DefaultValue = false)]
        public bool FailToPropagate { get; set; }

        [Option("networkCheckIntervalSec", Required = false, DefaultValue = 30)]
        public int NetworkCheckIntervalSec { get; set; }

        [Option("longPathSupported", Required = false)]
        public bool? LongPathSupportedFeature { get; set; }

        [Option("maxPathLength", Required = false)]
        public uint? MaxPathLength { get; set; }

        [Option("maxFolderPathLength", Required = false)]
        public uint? MaxFolderPathLength { get; set; }

        [Option("maxPathComponentLength", Required = false)]
        public uint? MaxPathComponentLength { get; set; }

        [Option("TempFilesConfigRequestTimeoutSec", Required = false, DefaultValue = 5)]
        public int TempFilesConfigRequestTimeoutSec { get; set; }

        [Option("TempFilesConfigCacheTTLMin", Required = false, DefaultValue = 60)]
        public int TempFilesConfigCacheTTLMin { get; set; }
        
        [Option("MaxTimeElapsedSinceCreationMin", Required = false, DefaultValue = 10)]
        public int MaxTimeElapsedSinceCreationMin { get; set; }

        [Option("useSqliteJournal", Required = false, DefaultValue = false)]
        public bool useSqliteJournal { get; set; }

        public Options(
            string[] args, 
            Func<bool> defaultLongPathSupportedDecider,
            uint defaultMaxPathLength,
            uint defaultMaxFolderPathLength,
            uint defaultMaxPathComponentLength)
        {
            // Parsing fills the option properties first; the checks below only fill in values that
            // were not given on the command line.
            Parser.Default.ParseArguments(args, this);

            // LongPathSupportedFeature:
            // This property must not be null ever.
            // Note that we want to explicitly send longPathSupported=false (defaults to null which defaults
            // to the defaultLongPathSupportedDecider lambda) only when user is in DriveManager app.
            // however, we want the background DriveClient.exe to work as is (unless driveManager is not requesting
            // DriveClient to use support).
            // Here DriveManager.exe is always providing this parameter. 
            if (!LongPathSupportedFeature.HasValue)
            {
                // The decider runs only when longPathSupported was omitted, so an explicit true or
                // false from the command line is always kept.
                LongPathSupportedFeature = defaultLongPathSupportedDecider();
            }

            // This property must not be null ever
            if (!MaxPathLength.HasValue)
            {
                MaxPathLength = defaultMaxPathLength;
            }

            // This property must not be null ever
            if (!MaxFolderPathLength.HasValue)
            {
                MaxFolderPathLength = defaultMaxFolderPathLength;
            }

            // This property must not be null ever
            if (!MaxPathComponentLength.HasValue)
            {
                MaxPathComponentLength = defaultMaxPathComponentLength;
            }

            // A persisted clean start is ORed in, and TryReadCleanStart resets the stored flag, so
            // a stored request applies to this one start only.
            CleanStart |= TryReadCleanStart();

            // Final state data will determine the value of offlineStatus.
            bool? cliOnlineStatus = OnlineStatus;
            // A stored offline state wins: when AppSettings.OnlineStatus is false the result is
            // false whatever was passed; otherwise the command line value (default true) is kept.
            OnlineStatus = AppSettings.OnlineStatus ? 
                cliOnlineStatus : 
                false;

            // This is to ensure we do not interfere with DriveManager's experiments.
            EnableBackup |= TryReadEnableBackup();


            // Must run after CleanStart is final, because a clean start does not reuse the stored
            // SiteId. An empty or whitespace SiteId counts as absent.
            if (string.IsNullOrWhiteSpace(SiteId) && !CleanStart)
            {
                SiteId = AppSettings.SiteId;
            }
        }

        /// <summary>
        /// This method reads cleanStart options from appsettings and resets it to false. 
        /// This is needed when we come over from a cleanStart to a non-cleanStart persistence mode [this
        /// might happen if a new customer is logging in in the same machine].
        /// </summary>
        private bool TryReadCleanStart()
        {
            try
            {
                // The finally block resets the stored flag even when the read throws; the read
                // exception still leaves the constructor.
                return AppSettings.CleanStart;
            }
            finally
            {
                TryStoreForceCleanStart(false);
            }
        }

        /// <summary>
        /// This method stores cleanStart options onto appsettings as per request (default true)
        /// </summary>
        public void TryStoreForceCleanStart(bool cleanStart = true)
        {
            try
            {
                AppSettings.CleanStart = cleanStart;
            }
            catch (Exception ex)
            {
                // Store failures are only logged, so startup goes on with the in-memory value and
                // the stored flag may stay unchanged.
                LOG.Error("Failure while saving CleanStart to: '" + cleanStart + "'", ex);
            }
        }

        /// <summary>
        /// This method reads the value of enableBackup, and will switch the settings if enableBackup is true. 
        /// This enables backup for the old integration.
        /// Once we are fully migrated to DM, this can be removed.
        /// </summary>
        private bool TryReadEnableBackup()
        {
            try
            {
                // The return value is taken before the finally block runs, so a store made here is
                // not reflected in this call's result.
                return AppSettings.EnableBackup;
            }
            finally
            {
                // Only writes when backup was requested on the command line and is not already
                // stored, which avoids a redundant settings write.
                if (EnableBackup && !AppSettings.EnableBackup)
                {
                    TryStoreForceEnableBackup();
                }
            }
        }

        /// <summary>
        /// This method stores a force enable backup option on app settings as per request (default true)
        /// It is called when we detect DC is starting with a backup session. 
        /// This is needed as we need the next app startup to have backup enabled, we default to false
        /// because we can't assume the last state of backup state.
        /// Note: This exists for the legacy integration for when we use enableBackup option. Once we integrate with DM,
        /// this can be removed.
        /// </summary>
        public void TryStoreForceEnableBackup(bool enableBackup = true)
        {
            try
            {
                AppSettings.EnableBackup = enableBackup;
            }
            catch (Exception ex)
            {
                // As with CleanStart, failures are logged and not rethrown.
                LOG.Error("Failure while saving EnableBackup to: '" + enableBackup + "'", ex);
            }
        }
    }
}
