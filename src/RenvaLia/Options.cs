using EvmeLor;
using IxbeRex.Cache;
using CommandLine;
using log4net;
using System;
using StorageProviderType = RenvaLia.StorageProvider.StorageProviderType;
using IxbeRex.Settings.Machine;

namespace RenvaLia
{
    /// <summary>
    /// Parsed from the command line. The constructor then fills options left unset from the given
    /// defaults and stored settings.
    /// </summary>
    public class Options
    {
        // OAuth token used for communicating with WorkDocs.
        [Option("authToken", Required = false)]
        public string OAuthToken { get; set; }

        // OAuth code used for communicating with WorkDocs.
        [Option("authCode", Required = false)]
        public string OAuthCode { get; set; }

        // StorageProvider type
        [Option("storageProvider", Required = false, Default = StorageProviderType.WorkDocs)]
        public StorageProviderType StorageProvider { get; set; }

        // Site Id.
        [Option("siteId", Required = false)]
        public string SiteId { get; set; }

        // S3BucketName to store the information about files currently being uploaded.
        [Option("s3BucketName", Required = false)]
        public string S3BucketName { get; set; }

        // S3 Bucket region.
        [Option("s3Region", Required = false)]
        public string S3Region { get; set; }

        // BELLATIA credential for accessing S3. Optional.
        [Option("s3AccessKey", Required = false)]
        public string S3AccessKey { get; set; }

        // BELLATIA credential for accessing S3. Optional.
        [Option("s3SecretKey", Required = false)]
        public string S3SecretKey { get; set; }

        // BELLATIA Cognito Region.
        [Option("region", Required = false)]
        public string Region { get; set; }

        // Flag to clean all data used for the mount that are currently present in the system. Default is false.
        [Option("cleanStart", Required = false, Default = false)]
        public bool CleanStart { get; set; }

        // Flag to clean the cached data for the mount. Default is false.
        [Option("cleanCache", Required = false, Default = false)]
        public bool CleanCache { get; set; }

        // Flag that will let the application know that user has logged out from the system completely.
        [Option("loggedOut", Required = false, Default = false)]
        public bool LoggedOut { get; set; }

        // Online status of the application; default is true.
        [Option("onlineStatus", Required = false, Default = true)]
        public bool? OnlineStatus { get; set; }

        // Flag indicating if the program should automatically restart if it crashes or exits abnormally; default is false.
        // This is require during application auto update, crash recovery or daily auto-restart for maintenance.
        [Option("restartApp", Required = false, Default = null)]
        public bool? RestartApp { get; set; }

        // Time deibation before the program restarts itself, its default value is 30 seconds.
        // For 'auto-update applied' scenario (with version upgrade), short delay is preferred; for crash recovery, a long delay is preferred.
        [Option("restartAppWaitSec", Required = false, Default = 30)]
        public int RestartAppWaitSec { get; set; }

        // Time to live for restart sentinel before it being considered as outdated and removed
        [Option("restartSentinelTTLMin", Required = false, Default = 5)]
        public int RestartSentinelTTLMin { get; set; }

        // Flag indicate if log file should be uploaded (instead of zip and saved only on client side) at crash
        [Option("logUploadOnCrash", Required = false, Default = true)]
        public bool LogUploadOnCrash { get; set; }

        // Flag indicating the client is for dev use
        [Option("isDev", Required = false, Default = false)]
        public bool IsDev { get; set; }

        // Time period before next round of reader execution; default is 30s
        [Option("readerPeriodSec", Required = false, Default = 30)]
        public int ReaderPeriodSec { get; set; }

        // Time period before next round of in memory data gc execution; default is 5min
        [Option("gcPeriodMin", Required = false, Default = 5)]
        public int GarbageCollectionPeriodMin { get; set; }

        // Favorite refresh period, default is 15min
        [Option("favoriteRefreshPeriodMin", Required = false, Default = 15)]
        public int FavoriteRefreshPeriodMin { get; set; }

        // Feature flag, to sync favorites on mount
        [Option("enableSyncFavorites", Required = false, Default = null)]
        public bool? IsFavoritesSyncEnabled { get; set; }

        // Time to Live for non-accessed files. Per discussion, it should be usually much shorter than file metadata TTL
        [Option("nonAccessedTTLMin", Required = false, Default = 3)]
        public int NonAccessedTimeToLiveMin { get; set; }

        // Time to Live for folder metadata, in seconds.
        [Option("folderMetadataTTLSec", Required = false, Default = 60)]
        public int FolderMetadataTimeToLiveSec { get; set; }

        // Time to Live for user profile, in minutes.
        [Option("userProfileTTLMin", Required = false, Default = 30)]
        public int UserProfileTimeToLiveMin { get; set; }

        // flag to disable feature manager
        [Option("disableFeatureManager", Required = false, Default = false)]
        public bool DisableFeatureManager { get; set; }

        // How often check feature
        [Option("featureCheckIntervalMinute", Required = false, Default = 15)]
        public int FeatureCheckIntervalMinute { get; set; }

        // life cycle status key value pairs
        [Option("features", Required = false, Default = "{}")]
        public string Features { get; set; }

        [Option("enableShareInBrowser", Required = false, Default = true)]
        public bool EnableShareInBrowser { get; set; }

        [Option("enableSearch", Required = false, Default = true)]
        public bool EnableSearch { get; set; }

        // DEPRECATED: Backup feature is controlled by configuration
        [Option("enableBackup", Required = false, Default = false)]
        public bool EnableBackup { get; set; }

        // How frequent update check, in seconds
        [Option("updateCheckIntervalSec", Required = false, Default = 1800)]
        public int UpdateCheckIntervalSec { get; set; }

        // Max items cached in the Metadata cache
        [Option("MetadataCacheMaxSize", Required = false, Default = 100000)]
        public int MetadataCacheMaxSize { get; set; }

        // De-duplicating journal cache size
        [Option("DedupingJournalCacheSize", Required = false, Default = 10000)]
        public int DedupingJournalCacheSize { get; set; }

        // No metadata on client, when passing file system api to lower layer, reject it with unsuccessful return code
        [Option("failToPropagate", Required = false, Default = false)]
        public bool FailToPropagate { get; set; }

        // Provide failure reason for file system call rejection. Generally used in test only.
        [Option("FailureReason", Required = false)]
        public string FailureReason { get; set; }

        /// <summary>
        /// The default of 360 minutes is 6 hours.
        /// </summary>
        [Option("MaxPopupNotifyIntervalMin", Required = false, Default = 360)]
        public int MaxPopupNotifyIntervalMin { get; set; }

        /// <summary>
        /// The default of 60 minutes is 1 hour.
        /// </summary>
        [Option("MaxEventNotifyIntervalMin", Required = false, Default = 60)]
        public int MaxEventNotifyIntervalMin { get; set; }

        // How frequent network checks, in seconds, default is 30 seconds
        [Option("networkCheckIntervalSec", Required = false, Default = 30)]
        public int NetworkCheckIntervalSec { get; set; }

        // Override backend feature flag. 
        [Option("longPathSupported", Required = false)]
        public bool? LongPathSupportedFeature { get; set; }

        // Max path length (excluding mount point)
        [Option("maxPathLength", Required = false)]
        public uint? MaxPathLength { get; set; }

        // Max folder path length (excluding file name; excluding mount point)
        [Option("maxFolderPathLength", Required = false)]
        public uint? MaxFolderPathLength { get; set; }

        // Max single component (folder/file name) length
        [Option("maxPathComponentLength", Required = false)]
        public uint? MaxPathComponentLength { get; set; }

        // Max path length evaluation method, which are either (custom mount point) prepended (with eval type 1) or not (0)
        [Option("pathLengthEvalType", Required = false)]
        public PathLengthEvalType? PathLengthEvalType { get; set; }

        // Temp files config request timeout, in seconds
        [Option("TempFilesConfigRequestTimeoutSec", Required = false, Default = 5)]
        public int TempFilesConfigRequestTimeoutSec { get; set; }

        // Temp files config cache TTL, in minutes
        [Option("TempFilesConfigCacheTTLMin", Required = false, Default = 60)]
        public int TempFilesConfigCacheTTLMin { get; set; }

        // Max time elapsed since last read/write, in minutes
        [Option("MaxTimeElapsedSinceCreationMin", Required = false, Default = 10)]
        public int MaxTimeElapsedSinceCreationMin { get; set; }

        // Use Sqlite for caching
        [Option("useSqliteJournal", Required = false, Default = false)]
        public bool useSqliteJournal { get; set; }

        // Fav and Folder Refresh tasks are executed as many as per configured
        [Option("FavRefreshAndAsynFolderFetchTps", Required = false, Default = 15)]
        public int FavRefreshAndAsynFolderFetchTps { get; set; }

        // Block Auto update
        [Option("BlockAutoUpdate", Required = false, Default = null)]
        public bool? BlockAutoUpdate { get; set; }

        // WebDAV Connection Pool Size/Limit
        [Option("ConnectionPoolSize", Required = false, Default = 5)]
        public int ConnectionPoolSize { get; set; }

        // WebDAV Time to live, minutes, for idle connection
        [Option("ConnectionTtlInMinutes", Required = false, Default = 60)]
        public int ConnectionTtlInMinutes { get; set; }

        // Display error message box to user
        [Option("enableMountErrorPrompt", Required = false, Default = false)]
        public bool EnableMountErrorPrompt { get; set; }

        // Max retry on mount error, default is 5
        [Option("maxRetryOnMountError", Required = false, Default = 5)]
        public int MaxRetryOnMountError { get; set; }
        
        /// <summary>
        /// Leaves every property at its language default. The Default values in the Option
        /// attributes apply only when a parser fills the instance.
        /// </summary>
        public Options()
        {
            
        }
        
        /// <summary>
        /// Order matters. Command-line values come first, and defaults apply only to what is still
        /// unset. CleanStart must be final before SiteId is chosen, because it decides whether the
        /// local site id is consulted.
        /// </summary>
        public Options(string[] args,
            IInstallationSettings installationSettings,
            Func<bool> defaultLongPathSupportedDecider,
            uint defaultMaxPathLength,
            uint defaultMaxFolderPathLength,
            uint defaultMaxPathComponentLength,
            PathLengthEvalType defaultPathLengthEvalType)
        {
            // When benchmark cases are configured, unknown arguments are ignored instead of
            // failing the parse. The factory () => this makes the parser fill this instance rather
            // than create a new one.
            if (Benchmark.DefaultExecutor.BenchmarkCases.Count > 0 || Benchmark.DefaultExecutor.ContinuousCase != null)
            {
                // Auto test scenario, bypass error detection
                new CommandLine.Parser(setting => { setting.IgnoreUnknownArguments = true; })
                               .ParseArguments<Options>(() => this, args);
            }
            else
            {
                // Normal valid parsing
                CommandLine.Parser.Default.ParseArguments<Options>(() => this, args);
            }

            // Now we have an options instance; apply default
            // Use AppSettings as an overwrite, if the local AppSettings has valid values
            if (!LongPathSupportedFeature.HasValue)
            {
                // Null means the option was not given. The decider is called only then, so an
                // explicit command-line value always wins.
                LongPathSupportedFeature = defaultLongPathSupportedDecider();
            }

            // Same rule for the path limits: a command-line value is kept, otherwise the caller's
            // default is used.
            if (!MaxPathLength.HasValue)
            {
                MaxPathLength = defaultMaxPathLength;
            }

            if (!MaxFolderPathLength.HasValue)
            {
                MaxFolderPathLength = defaultMaxFolderPathLength;
            }

            if (!MaxPathComponentLength.HasValue)
            {
                MaxPathComponentLength = defaultMaxPathComponentLength;
            }

            if (!PathLengthEvalType.HasValue)
            {
                PathLengthEvalType = defaultPathLengthEvalType;
            }

            // True if either the command line or the stored setting asks for a clean start.
            // Reading also resets the stored flag, so a stored request applies to one launch only.
            CleanStart |= TryReadCleanStart();
            // A stored OnlineStatus of false forces offline. When true, the command-line value is
            // kept, which defaults to true.
            OnlineStatus = IxbeRex.Settings.AppSettings.OnlineStatus ? OnlineStatus : false;

            // Once enabled on the command line, backup is also written back to settings, so it
            // stays enabled on later launches.
            EnableBackup |= TryReadEnableBackup();

            // Block auto update?
            if (!BlockAutoUpdate.HasValue)
            {
                // The installation setting is consulted only when the command line left this
                // unset.
                BlockAutoUpdate = installationSettings.BlockAutoUpdate;
            }
            
            // SiteId is the only parameter that has both the local default and the global default
            // The order to choose the SiteId is: [in-cmd option] > [local app settings] > [last crash siteId] > [global settings]
            // unless cleanStart == true, it will always query LocalSettings first
            if (string.IsNullOrWhiteSpace(SiteId) && !CleanStart)
            {
                // A clean start skips the locally stored site id.
                SiteId = IxbeRex.Settings.AppSettings.SiteId;
            }

            // Reached only if neither the command line nor local settings gave a site id, or if
            // this is a clean start.
            if (string.IsNullOrWhiteSpace(SiteId))
            {
                var localSiteId = IxbeRex.Settings.AppSettings.SiteId;
                if (!CleanStart && !string.IsNullOrWhiteSpace(localSiteId))
                {
                    // We have not cleaned the start, and there is a local siteId, use it first
                    SiteId = localSiteId;
                }
                else
                {
                    // Then we try crash siteId
                    var lastCrashSiteId = installationSettings.SiteId;
                    // The last-crash site id is reused only when the user has not logged out.
                    if (!LoggedOut && !string.IsNullOrWhiteSpace(lastCrashSiteId))
                    {
                        SiteId = lastCrashSiteId;
                    }
                }
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so LOG is already set when the
        /// constructor calls the store methods.
        /// </summary>
        private readonly ILog LOG = LogManager.GetLogger(typeof(Options));

        /// <summary>
        /// The finally block resets the stored flag even when reading throws. A read failure still
        /// propagates out of the constructor.
        /// </summary>
        private bool TryReadCleanStart() {
            try
            {
                return IxbeRex.Settings.AppSettings.CleanStart;
            }
            finally
            {
                //Maintain only graceful clean up
                TryStoreForceCleanStart(false);
            }
        }

        // This off-loads static access dependency
        public void TryStoreForceCleanStart(bool cleanStart = true)
        {
            // Write failures are logged and swallowed, so the finally block in TryReadCleanStart
            // never throws from here.
            try
            {
                IxbeRex.Settings.AppSettings.CleanStart = cleanStart;
            }
            catch (Exception ex)
            {
                LOG.Error("Failure while saving CleanStart to: '" + cleanStart + "'", ex);
            }
        }

        private bool TryReadEnableBackup()
        {
            // The finally block writes true back only when the command line enabled backup and the
            // stored value is false. This avoids a redundant write.
            try
            {
                return IxbeRex.Settings.AppSettings.EnableBackup;
            }
            finally
            {
                // Maintain the invariant
                if (EnableBackup && !IxbeRex.Settings.AppSettings.EnableBackup)
                {
                    TryStoreForceEnableBackup(true);
                }
            }
        }

        // This off-loads static access dependency
        public void TryStoreForceEnableBackup(bool enableBackup = true) {
            // Like TryStoreForceCleanStart, a failed write is logged and not rethrown.
            try
            {
                IxbeRex.Settings.AppSettings.EnableBackup = enableBackup;
            }
            catch (Exception ex)
            {
                LOG.Error("Failure while saving EnableBackup to: '" + enableBackup + "'", ex);
            }
        }
    }
}
