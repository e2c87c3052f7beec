/*
 * Keeps one process-wide settings object, loaded from a JSON file when the class is first used,
 * with defaults if the file cannot be read or parsed. The last full-sync time and Reset go through
 * AppSettingsUtil with configurationLock, and each change is saved to the path Initialize stored.
 */
using System;
using System.IO;
using log4net;
using Amazon.Workdocs.Drive.Backup.DAO;
using IxbeRex;
using IxbeRex.Settings;
using Newtonsoft.Json;

namespace Amazon.Workdocs.Drive.Backup.Settings
{
    public static class BackupAppSettings
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(BackupAppSettings));
        private static object configurationLock = new object();
        private static string settingsPath;
        /// <summary>
        /// Volatile because Initialize and Reset replace the whole object rather than change it in
        /// place.
        /// </summary>
        private static volatile BackupConfiguration config = null;

        static BackupAppSettings()
        {
            Initialize(Constants.BACKUP_SETTINGS_FILE_PATH);
        }

        public static DateTime SyncTaskTimerFullSyncLastRunTime
        {
            get
            {
                return AppSettingsUtil.GetWithLock<DateTime>(configurationLock, () =>
                    config.BackupUserSettings.SyncTaskTimerFullSyncLastRunTime);
            }
            set
            {
                AppSettingsUtil.SetWithLock(configurationLock, () =>
                {
                    // The old value is put back if saving throws, so memory does not keep a time
                    // the save rejected; the exception still reaches the caller.
                    var originalLastSyncTaskTimerRunTime = config.BackupUserSettings.SyncTaskTimerFullSyncLastRunTime;
                    try
                    {
                        config.BackupUserSettings.SyncTaskTimerFullSyncLastRunTime = value;
                        AppSettingsUtil.Save(config, settingsPath);
                    }
                    catch
                    {
                        config.BackupUserSettings.SyncTaskTimerFullSyncLastRunTime = originalLastSyncTaskTimerRunTime;
                        throw;
                    }
                });
            }
        }

        public static void Initialize(string path)
        {
            try
            {
                settingsPath = path;
                config = JsonConvert.DeserializeObject<BackupConfiguration>(File.ReadAllText(settingsPath));
                // DeserializeObject returns null for empty or whitespace text and for a literal
                // null, so defaults are used in those cases too.
                if (config == null)
                {
                    config = new BackupConfiguration();
                }
            }
            catch (Exception e)
            {
                LOG.Error("Error initializing CommonAppSettings from disk, will use default settings.", e);
                config = new BackupConfiguration();
            }
        }

        public static void Reset()
        {
            AppSettingsUtil.SetWithLock(configurationLock, () =>
            {
                // The fresh config is saved before it replaces the current one, so a failed save
                // leaves the in-memory settings as they were.
                var newConfig = new BackupConfiguration();
                try
                {
                    AppSettingsUtil.Save(newConfig, settingsPath);
                }
                catch (Exception)
                {
                    LOG.Error("Failed to save resetted config settings to disk.");
                    throw;
                }
                config = newConfig;
            });
        }
    }
}
