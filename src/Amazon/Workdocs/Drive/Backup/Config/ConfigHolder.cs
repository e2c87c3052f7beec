/*
 * Loads the application settings from a JSON resource embedded in the executing assembly and
 * shares one instance across the process. GetConfig loads only while the shared field is still
 * null, checking it once outside and once inside a lock. Loading reads and deserializes the
 * resource, copies each setting into a fresh object, and only then publishes it. LoadConfig is
 * public, so calling it again rebuilds and replaces the shared instance.
 */
using System.IO;
using System.Reflection;
using log4net;
using Newtonsoft.Json;

namespace Amazon.Workdocs.Drive.Backup.Config
{
    public static class ConfigHolder
    {
        /// <summary>
        /// Volatile so a thread that skips the lock still sees a reference that was published only
        /// after every setting was copied into it.
        /// </summary>
        private static volatile JsonConfig _config;

        private static readonly ILog Log = LogManager.GetLogger(typeof(ConfigHolder));
        private static readonly object ConfigLock = new object();


        public static JsonConfig GetConfig()
        {
            // The outer check avoids taking the lock once a config exists; the inner check stops a
            // thread that was waiting on the lock from loading a second time.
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

        /// <summary>
        /// Runs without ConfigLock when called directly, so a reload can overlap with a first load
        /// started from GetConfig.
        /// </summary>
        public static void LoadConfig()
        {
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
                // If no embedded resource has this exact name, the stream is null and the
                // StreamReader constructor throws, so nothing is published.
                stream = assy.GetManifestResourceStream(userConfigFileResourceName);

                using (var reader = new StreamReader(stream))
                {
                    // Clearing the local hands disposal to the reader; the finally block then
                    // disposes the stream only if the reader was never built.
                    stream = null;
                    config = JsonConvert.DeserializeObject<JsonConfig>(reader.ReadToEnd());
                }
            }
            finally
            {
                stream?.Dispose();
            }


            // Merge Configs
            var merged = new JsonConfig();
            merged.BackupRoot = config.BackupRoot;
            merged.EventTimer = config.EventTimer;
            merged.StagingTimer = config.StagingTimer;
            merged.ActionTimer = config.ActionTimer;
            merged.SyncTaskTimer = config.SyncTaskTimer;
            merged.BackupInfoInWorkDriveTimer = config.BackupInfoInWorkDriveTimer;
            merged.FileWatchersTrackingTimer = config.FileWatchersTrackingTimer;
            merged.FileSizeMax = config.FileSizeMax;
            merged.OwnerRegistry = config.OwnerRegistry;
            merged.DefaultQueueThreshold = config.DefaultQueueThreshold;
            merged.DefaultDirectory = config.DefaultDirectory;
            merged.IsBackupExempt = config.IsBackupExempt;
            merged.FileTypeBlackList = config.FileTypeBlackList;
            merged.UserProfileDeny = config.UserProfileDeny;
            merged.BackupEnabled = config.BackupEnabled;
            merged.MeteredConnection = config.MeteredConnection;
            _config = merged;
        }
    }
}
