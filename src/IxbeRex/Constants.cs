using Amazon;
using RenvaLia.FeatureManager;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace IxbeRex
{
    /// <summary>
    /// Static field initializers run in textual order. RECOVERED_FILES_PATH may fall back to
    /// APP_DATA_PATH, so it must stay declared after APP_DATA_PATH and
    /// WORKDRIVE_ROOT_RELATIVE_PATH.
    /// </summary>
    public static class Constants
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Constants));
        public const string AMAZON = "Amazon";
        public const string PRODUCT_NAME = "BELLATIAWorkDocsDriveClient";
        public const string BACKUP_PRODUCT_NAME = "SolleDex";

        public const BuildType LOCAL_DEBUG_ENV = BuildType.PROD;
        // This flag is required to make sure that we are not merging changes into the mainline when the change
        // INTENTIONALLY only affects local builds.
        public static bool DO_NOT_MERGE_WHEN_TRUE = false;

        /// <summary>
        /// Null until BUILD_TYPE is first read or set. After that it holds the cached build type.
        /// </summary>
        private static BuildType? _buildType;

        /// <summary>
        /// The time within which access token must be refreshed.
        /// </summary>
        public const int ACCESS_TOKEN_EXPIRY_MINUTES = 50;

        /// <summary>
        /// This is the number of documents to retrieve in each page.
        /// </summary>
        public const int FETCH_FOLDER_PAGE_SIZE = 999;

        /// <summary>
        /// This is the number of documents to retrieve in each page.
        /// </summary>
        public const int FETCH_FOLDER_PAGE_SIZE_SMALL = 250;

        /// <summary>
        /// This is the time we'll wait to check if we really need to consider an HTTP request for getting an access token.
        /// </summary>
        public static readonly TimeSpan AUTH_AVAIL_DECIDER_GET_ACCESS_TOKEN_WAIT_TIME = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Fetch and Reset Local Data event will be sent once every 60 seconds
        /// </summary>
        public static readonly TimeSpan METRICS_REPORTING_PERIOD = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Metrics files will be uploaded once every 15 minutes.
        /// </summary>
        public static readonly TimeSpan METRICS_UPLOAD_INTERVAL = TimeSpan.FromMinutes(15);

        /// <summary>
        /// At the start-up, we'll wait for 1 minute before uploading the pending metrics.
        /// </summary>
        public static readonly TimeSpan METRICS_UPLOAD_INITIAL_DELAY = TimeSpan.FromMinutes(1);

        /// <summary>
        /// The logs & metrics will be scanned and sent (if required) at an interval of 31 minutes.
        /// </summary>
        public static readonly TimeSpan INCIDENCE_LOGS_CHECK_INTERVAL = TimeSpan.FromMinutes(31);

        /// <summary>
        /// For first check of incidence logs, we'll wait for some time before checking
        /// the logs & metrics.
        /// </summary>
        public static readonly TimeSpan INCIDENCE_LOGS_CHECK_DELAY = TimeSpan.FromSeconds(0);

        /// <summary>
        /// Time for which the network check is delayed after a network change at system startup.
        /// </summary>
        public static readonly TimeSpan NETWORK_CHECK_DELAY = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Time for which the network check is delayed after system resume per network change event.
        /// </summary>
        public static readonly TimeSpan POST_RESUME_NETWORK_CHECK_DELAY = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Switch kill signal will be checked once every 15 mins.
        /// </summary>
        public static readonly TimeSpan KILL_SWITCH_CHECK_DELAY = TimeSpan.FromMinutes(15);

        /// <summary>
        /// Max wait time after starting a resume idle worker, after which it is killed.
        /// </summary>
        public static readonly TimeSpan SUSPEND_RESUME_TIMEOUT = TimeSpan.FromSeconds(120);

        public static readonly TimeSpan SHOW_NOTIFICATION_WITH_DELAY = TimeSpan.FromSeconds(10);

        public static readonly string USER_HOME = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        public static readonly string VOLUME_NAME = "WorkDocs";

        public static readonly TimeSpan DELETE_FOLDER_WAIT_TIME = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Negative on purpose: adding it to a timestamp gives a point 15 minutes earlier.
        /// </summary>
        public static readonly TimeSpan JOURNAL_ENTRY_MAX_AGE_FOR_DELAY_CONSIDERATION = TimeSpan.FromMinutes(-15);

        public static readonly string UI_USAGE_METRIC_NAME = "UIUsage";

        public static readonly TimeSpan BACKUP_APP_KEEP_ALIVE_CHECK_INTERVAL = TimeSpan.FromMinutes(3);

        public static readonly string REGISTRY_KEY_IE_FEATURE_BROWSER_EMULATION = "Software\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION";
        public static readonly string REGISTRY_KEY_IE_FEATURE_96DPI_PIXEL = "Software\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_96DPI_PIXEL";

        /// <summary>
        /// Each of these maps has an entry for all five build types. Indexing with a type that has
        /// no entry throws KeyNotFoundException. LOCAL entries are only reachable through the
        /// BUILD_TYPE setter, because the getter turns an attribute value of LOCAL into PROD.
        /// </summary>
        public static readonly IDictionary<BuildType, string> KILL_SWITCH_PATHS = new Dictionary<BuildType, string>
        {
            { BuildType.LOCAL, "https://switch.drive-cdn.example/switch-local.txt" },
            { BuildType.ALPHA, "https://switch.drive-cdn.example/switch-alpha.txt" },
            { BuildType.BETA,  "https://switch.drive-cdn.example/switch-beta.txt" },
            { BuildType.PREVIEW, "https://switch.drive-cdn.example/switch-preview.txt" },
            { BuildType.PROD,  "https://switch.drive-cdn.example/switch-prod.txt" },
        };

        public static readonly IDictionary<BuildType, string> FEATURE_MANAGER_PATHS = new Dictionary<BuildType, string>
        {
            { BuildType.LOCAL, "https://config.drive-cdn.example/win/FeatureConfig-local.json" },
            { BuildType.ALPHA, "https://config.drive-cdn.example/win/FeatureConfig-alpha.json" },
            { BuildType.BETA,  "https://config.drive-cdn.example/win/FeatureConfig-beta.json" },
            { BuildType.PREVIEW,  "https://config.drive-cdn.example/win/FeatureConfig-preview.json" },
            { BuildType.PROD,  "https://config.drive-cdn.example/win/FeatureConfig-prod.json" },
        };

        public static readonly IDictionary<BuildType, string> TEMP_FILES_CONFIG_PATHS = new Dictionary<BuildType, string>
        {
            { BuildType.LOCAL, "https://config.drive-cdn.example/TempFilesConfig/local.json" },
            { BuildType.ALPHA, "https://config.drive-cdn.example/TempFilesConfig/alpha.json" },
            { BuildType.BETA,  "https://config.drive-cdn.example/TempFilesConfig/beta.json" },
            { BuildType.PREVIEW,  "https://config.drive-cdn.example/TempFilesConfig/preview.json" },
            { BuildType.PROD,  "https://config.drive-cdn.example/TempFilesConfig/prod.json" },
        };

        /// <summary>
        /// This field is not readonly. APP_DATA_PATH is built from it once, at type initialization,
        /// so reassigning it later does not move APP_DATA_PATH or any path derived from it. On
        /// Windows the value is "Amazon\BELLATIAWorkDocsDriveClient".
        /// </summary>
        public static string WORKDRIVE_ROOT_RELATIVE_PATH = Path.Combine(AMAZON, PRODUCT_NAME);
        public static string BACKUP_ROOT_RELATIVE_PATH = Path.Combine(AMAZON, BACKUP_PRODUCT_NAME);

        public const string HELP_LINK = "https://bellatia.amazon.com/documentation/workdocs/";
        public const string TERMS_OF_USE_LINK = "https://pelrilio.com/workdrive-terms.html";
        public const string EULA_LINK = "https://pelrilio.com/eula.html";
        public const string BELLATIA_AGREEMENT_LINK = "https://bellatia.amazon.com/agreement";
        public const string BELLATIA_TERMS_LINK = "https://bellatia.amazon.com/service-terms";
        public const string BELLATIA_PRIVACY_LINK = "https://bellatia.amazon.com/privacy";
        public const string PRODUCT_DOCS_LINK = "https://docs.bellatia.amazon.com/workdocs/latest/userguide/drive_troubleshoot.html";

        public const string OPEN_BACKUP_UI_ERROR_MESSAGE = "Error occurred while opening Backup window. Please try again later";
        public const string OPEN_BACKUP_UI_ERROR_TITLE = "Amazon Workdocs Backup";

        public const string SESSION_FOLDER_NAME = "session";
        public const string CACHE_DATA_FOLDER_NAME = "cacheData";
        public const string CACHE_FOLDER_NAME = "cache";
        public const string HARDLINK_FOLDER_NAME = "links";
        public const string PID_FILE_NAME = "pid";
        public const string IPC_METADATA_FILE_NAME = "ipc-port-and-drive-letter";
        public const string IPC_BACKUP_METADATA_FILE_NAME = "ipc-backup-port";
        public const string IPC_METADATA_SEPARATOR = "-:-";
        public const string SITE_ID_FILE_NAME = "site-id";
        public const string USER_ID_FILE_NAME = "user-id";
        public const string CLEAN_START_FILE_NAME = "clean-start";
        public const string SYNC_FAVS_STATUS_FILE_NAME = "fav-sync-status";
        public const string ONLINE_STATUS_FILE_NAME = "online-status";
        public const string SETTINGS_FILE_NAME = "settings.json";
        public const string BACKUP_SETTINGS_FILE_NAME = "backup_settings.json";
        public const string TERM_FILE_NAME = "term";
        public const string FEATURE_CONFIG_FILE_NAME = "feature-config.json";

        // This is the relative path represented in API results, and is not affected by where the drive is mounted
        public static string ROOT_RELATIVE_PATH = Path.DirectorySeparatorChar.ToString();
        public const string MY_DOCUMENTS = "My Documents";
        public const string SHARED_WITH_ME = "Shared With Me";
        /// <summary>
        /// Built once from ROOT_RELATIVE_PATH, so it must stay declared after it. On Windows the
        /// value is "\My Documents".
        /// </summary>
        public static string MY_DOCUMENTS_PATH = ROOT_RELATIVE_PATH + Constants.MY_DOCUMENTS;
        public static string SHARED_WITH_ME_PATH = ROOT_RELATIVE_PATH + Constants.SHARED_WITH_ME;

        public const string LOG_SIGNAL_FILE_NAME = "logs.txt";
        public const string LOGS_FOLDER_NAME = "logs";
        public const string LOGS_SENT_FOLDER_NAME = "sent";
        public const string DB_FILE_NAME = "WorkDrive.sqlite";
        public const string DB_BACKUP_FILE_NAME = "WorkDriveBackup.sqlite";
        public const string JOURNAL_DB_FILE_NAME = "WorkDriveJournal.sqlite";
        public const string METRICS_FILE_PREFIX = "metrics";
        public const string BACKUP_METRICS_FILE_PREFIX = "BackupMetrics";
        public const string METRICS_LOCAL_PREFIX = "local";
        public const string METRICS_REMOTE_PREFIX = "remote";

        public static string WIN_METRICS_SERVICE_NAME = "WorkDrive";
        public static string LINUX_METRICS_SERVICE_NAME = "WorkDriveLinux";
        public static string WIN_BACKUP_METRICS_SERVICE_NAME = "WDBackupClientWin";
        public const string AMAZON_WORKDOCS_SITE_NAME = "amazon";
        /// <summary>
        /// Matches any string, including an empty one, that contains none of these characters: " *
        /// / : &lt; &gt; ? \ | or U+202E. Inside the verbatim string, "" is a single quote
        /// character.
        /// </summary>
        public const string WORKDOCS_ALLOWED_PATTERN_REGEX = @"^[^""\*/:<>?\\|" + "\u202E" + "]*$";
        /// <summary>
        /// Accepts code points 32 through 65535 except 8238, which is 0x202E, the same character
        /// the regex excludes. Control characters below 32 are rejected, and so are code points
        /// above the Basic Multilingual Plane, such as surrogate-pair characters passed as a single
        /// code point.
        /// </summary>
        public static readonly Func<int, bool> WorkDocsUnicodeCodePointRangeValidator =
                unicodeCodePoint =>
                        unicodeCodePoint >= 32
                        && unicodeCodePoint <= 65535
                        && unicodeCodePoint != 8238;

        public static readonly string APP_DATA_ROOT = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        public static readonly string APP_DATA_PATH = Path.Combine(Constants.APP_DATA_ROOT, WORKDRIVE_ROOT_RELATIVE_PATH);
        public static readonly string BACKUP_APP_DATA_PATH = Path.Combine(Constants.APP_DATA_ROOT, BACKUP_ROOT_RELATIVE_PATH);
        /// <summary>
        /// Root of the roaming AppData path, for example "C:\".
        /// </summary>
        public static readonly string DRIVE_CONTAINING_APP_DATA = Path.GetPathRoot(APP_DATA_ROOT);
        // Recovered files need to be put somewhere in the Users directory structure where we can
        // guarantee the current user has permission to this location with their own file credentials.
        // Therefore, we will put this under the user's home path/Documents pathway.
        // If this feature is misconfigured and we can't access the CSIDL_PERSONAL path,
        // only then will we fall back to using AppDataRoaming.
        public static readonly string RECOVERED_FILES_PATH = Path.Combine(CreateRecoveredFilesPath(),
                "WorkDocs Drive", "Recovered Files");
        public static readonly string CACHE_DATA_PATH = Path.Combine(APP_DATA_PATH, CACHE_DATA_FOLDER_NAME);
        public static readonly string LOGS_PATH = Path.Combine(APP_DATA_PATH, LOGS_FOLDER_NAME);
        public static readonly string LOGS_SENT_PATH = Path.Combine(LOGS_PATH, LOGS_SENT_FOLDER_NAME);
        public static readonly string SESSION_DATA_PATH = Path.Combine(APP_DATA_PATH, SESSION_FOLDER_NAME);
        public static readonly string TERM_FILE_PATH = Path.Combine(SESSION_DATA_PATH, TERM_FILE_NAME);
        public static readonly string SYNC_FAVS_STATUS_PATH = Path.Combine(APP_DATA_PATH, SYNC_FAVS_STATUS_FILE_NAME);
        public static readonly string AVAILABILITY_STATUS_PATH = Path.Combine(APP_DATA_PATH, ONLINE_STATUS_FILE_NAME);
        public static readonly string SETTINGS_FILE_PATH = Path.Combine(APP_DATA_PATH, SETTINGS_FILE_NAME);
        public static readonly string BACKUP_SETTINGS_FILE_PATH = Path.Combine(BACKUP_APP_DATA_PATH, BACKUP_SETTINGS_FILE_NAME);
        public static readonly string IPC_METADATA_FILE_PATH = Path.Combine(SESSION_DATA_PATH, IPC_METADATA_FILE_NAME);
        public static readonly string IPC_BACKUP_METADATA_FILE_PATH = Path.Combine(SESSION_DATA_PATH, IPC_BACKUP_METADATA_FILE_NAME);
        public static readonly string DB_FILE_PATH = Path.Combine(APP_DATA_PATH, DB_FILE_NAME);
        public static readonly string DB_BACKUP_FILE_PATH = Path.Combine(APP_DATA_PATH, DB_BACKUP_FILE_NAME);
        /// <summary>
        /// Prefix for Windows extended-length paths, which lifts the MAX_PATH limit when it is
        /// prepended to an absolute path.
        /// </summary>
        public const string UNC_PATH_PREFIX = @"\\?\";

        public static readonly string INSTALLATION_SETTINGS_FILE_NAME = "installation_settings.json";

        /// <summary>
        /// Null until something assigns it. Readers must tolerate the unset state.
        /// </summary>
        public static IFeatureManager FeatureManager { get; set; }

        public static Version VERSION
        {
            get
            {
                // Read from the executing assembly on every access, not cached.
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        /// <summary>
        /// The first read loads the build type from the assembly attribute and caches it. A LOCAL
        /// value is turned into PROD and raises DO_NOT_MERGE_WHEN_TRUE. Any failure falls back to
        /// PROD. The setter replaces the cached value as is, with no LOCAL remapping.
        /// </summary>
        public static BuildType BUILD_TYPE
        {
            get
            {
                if (!_buildType.HasValue)
                {
                    try
                    {
                        // If the attribute is missing, GetCustomAttribute returns null and reading
                        // buildType throws. The catch below then selects PROD.
                        _buildType = ((AssemblyBuildType)Assembly.GetExecutingAssembly()
                            .GetCustomAttribute(typeof(AssemblyBuildType))).buildType;
                        if (_buildType == BuildType.LOCAL)
                        {
                            _buildType = BuildType.PROD; // Force mocks & other tests to be part of local debug builds.
                            DO_NOT_MERGE_WHEN_TRUE = true; // Not for merge back into mainline.
                        }
                    }
                    catch
                    {
                        // If this attribute is not present for some builds for some reason,
                        // fail-safe to the latest production ready version of the feature config.
                        Log.Error("Error occurred while determining build type. Defaulting BuildType to PROD");
                        _buildType = BuildType.PROD;
                    }
                }
                return _buildType.Value;
            }
            set
            {
                _buildType = value;
            }
        }

        // Recovered files need to be put somewhere in the Users directory structure where we can
        // guarantee the current user has permission to this location with their own file credentials.
        // Therefore, we will put this under the user's home path/Documents pathway.
        // If this feature is misconfigured and we can't access the CSIDL_PERSONAL path,
        // only then will we fall back to using AppDataRoaming.
        private static string CreateRecoveredFilesPath()
        {
            // GetFolderPath returns an empty string when the Documents folder cannot be resolved.
            // That case triggers the fallback.
            string usersPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (!string.IsNullOrEmpty(usersPath))
            {
                return usersPath;
            }
            else
            {
                // Relies on APP_DATA_PATH being initialized already (see RECOVERED_FILES_PATH).
                return APP_DATA_PATH;
            }
        }

        public const string FSM_METRICS_PREFIX = "Fsm.";
        public const string FAVORITE_DATA_FILE_NAME = "favorite-data.json";
        public const string FAVORITE_RESOURCE_REFRESHER_FILE_NAME = "favorite-resource-refresher.json";

        /// <summary>
        /// Public and mutable, and holds plain region system names. Any caller can change its
        /// contents for the whole process.
        /// </summary>
        public static List<string> S3_REGIONS = new List<string>{
            "us-east-1",
            "us-east-2",
            "us-west-1",
            "us-west-2",
            "af-south-1",
            "ap-east-1",
            "ap-south-1",
            "ap-northeast-1",
            "ap-northeast-2",
            "ap-northeast-3",
            "ap-southeast-1",
            "ap-southeast-2",
            "ca-central-1",
            "cn-north-1",
            "cn-northwest-1",
            "eu-central-1",
            "eu-west-1",
            "eu-west-2",
            "eu-south-1",
            "eu-west-3",
            "eu-north-1",
            "sa-east-1",
            "me-south-1"
        };

        public const string KEXT_VERSION_PREFIX = "Kext Version=";

        public const string UNKNOWN_KEXT_VERSION = "Unknown";

        public const string KEXT_VERSION_METRIC_SUFFIX = "KextVersionOnFuseMountFailure.";
    }
}
