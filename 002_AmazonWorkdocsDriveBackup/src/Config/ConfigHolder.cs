using System.IO;
using System.Reflection;
using log4net;
using Newtonsoft.Json;

namespace Amazon.Workdocs.Drive.Backup.Config
{
    public static class ConfigHolder
    {
        private static JsonConfig _config;

        private static readonly ILog Log = LogManager.GetLogger(typeof(ConfigHolder));
        private static readonly object ConfigLock = new object();


        public static JsonConfig GetConfig()
        {
            if (_config == null)
            {
                lock (ConfigLock)
                {
                    if (_config == null)
                    {
                        LoadConfig();
                    }
                }
            }

            return _config;
        }

        public static void LoadConfig()
        {
            _config = new JsonConfig();

            // Apply App config
            var appConfigLib = @"Amazon.Workdocs.Drive.Backup.Config.Config.json";
            DeserializeAppConfigFile(appConfigLib);
        }

        private static void DeserializeAppConfigFile(string userConfigFileResourceName)
        {
            JsonConfig config;
            Stream stream = null;
            try
            {
                var assy = Assembly.GetExecutingAssembly();
                stream = assy.GetManifestResourceStream(userConfigFileResourceName);

                using (var reader = new StreamReader(stream))
                {
                    stream = null;
                    config = JsonConvert.DeserializeObject<JsonConfig>(reader.ReadToEnd());
                }
            }
            finally
            {
                stream?.Dispose();
            }


            // Merge Configs
            _config.BackupRoot = config.BackupRoot;
            _config.EventTimer = config.EventTimer;
            _config.StagingTimer = config.StagingTimer;
            _config.ActionTimer = config.ActionTimer;
            _config.SyncTaskTimer = config.SyncTaskTimer;
            _config.BackupInfoInWorkDriveTimer = config.BackupInfoInWorkDriveTimer;
            _config.FileWatchersTrackingTimer = config.FileWatchersTrackingTimer;
            _config.FileSizeMax = config.FileSizeMax;
            _config.OwnerRegistry = config.OwnerRegistry;
            _config.DefaultQueueThreshold = config.DefaultQueueThreshold;
            _config.DefaultDirectory = config.DefaultDirectory;
            _config.IsBackupExempt = config.IsBackupExempt;
            _config.FileTypeBlackList = config.FileTypeBlackList;
            _config.UserProfileDeny = config.UserProfileDeny;
            _config.BackupEnabled = config.BackupEnabled;
            _config.MeteredConnection = config.MeteredConnection;
        }
    }
}
