/*
 * Keeps an XML description of the folders being backed up in the drive and loads the defaults that
 * description is built from. A one-shot timer fires, opens a database connection, reads the
 * tracked directories and writes them out, then re-arms itself. Each directory that matches a
 * default folder's resolved path becomes that default entry, and every other directory becomes a
 * custom entry. The defaults come from an embedded XML resource, loaded once and cached in a
 * static field, with system-folder paths filled in for the current user.
 */
using Amazon.Workdocs.Drive.Backup.Config;
using Amazon.Workdocs.Drive.Backup.Database;
using Amazon.Workdocs.Drive.Backup.Directory;
using Amazon.Workdocs.Drive.Backup.Utils;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Amazon.Workdocs.Drive.Backup.MyBackupInfo
{
    public class BackupInfoManager
    {
        #region Private members

        private static readonly ILog Log = LogManager.GetLogger(typeof(BackupInfoManager));
        /// <summary>
        /// Guards only the first load of the cached config.
        /// </summary>
        private static readonly object ConfigLock = new object();

        /// <summary>
        /// Set on first use and never cleared here, so every later call returns the same loaded
        /// config.
        /// </summary>
        private static BackupRestoreConfig _backupRestoreConfig;
        private static Timer _backupInfoInWorkDriveTimer;

        #endregion


        public static void InitializeBackupInfoTimer()
        {
            // A period of -1 makes the timer fire once after the configured delay in milliseconds;
            // the callback re-arms it, so a slow write can never overlap the next run.
            _backupInfoInWorkDriveTimer = new Timer(
                (_) =>
                {
                    OnBackupInfoInWorkDriveTimer();
                }, null, ConfigHolder.GetConfig().BackupInfoInWorkDriveTimer, -1);
        }

        public static void DisposeBackupInfoTimer()
        {
            // Does nothing if the timer was never created.
            _backupInfoInWorkDriveTimer?.Dispose();
        }

        public static BackupRestoreConfig GetBackupRestoreConfig()
        {
            // Double-checked locking implementation
            if (_backupRestoreConfig == null)
            {
                lock (ConfigLock)
                {
                    // Rechecked inside the lock so that two threads which both saw null do not
                    // load the resource twice.
                    if (_backupRestoreConfig == null)
                    {
                        _backupRestoreConfig = InitializeConfig();
                    }
                }
            }

            return _backupRestoreConfig;
        }

        /// <summary>
        /// Converts the directory set into folder entries and writes them to the path FileUtils
        /// gives for this machine.
        /// </summary>
        public static void SaveBackupInfoInWorkDrive(ISet<string> watchedDirectoriesSet)
        {
            var backupFoldersList = PrepareBackupFoldersList(watchedDirectoriesSet);

            var filePath = FileUtils.GetBackupInfoPath();
            XmlHelper.WriteToXml(backupFoldersList, filePath);
        }

        /// <summary>
        /// Reads the file another machine wrote, looked up by that machine's name.
        /// </summary>
        public static List<BackupFolder> GetBackupInfoFromWorkDrive(string machineName)
        {
            var filePath = FileUtils.GetBackupInfoPathByMachineName(machineName);
            return XmlHelper.ReadXml<List<BackupFolder>>(filePath);
        }

        #region Private methods

        private static void OnBackupInfoInWorkDriveTimer()
        {
            // A fresh connection is opened for each tick and is disposed only after the finally
            // block has re-armed the timer.
            using (var context = DatabaseManager.GetConnection())
            {
                try
                {
                    IDirectoryManager directoryManager = new DirectoryManager(context);
                    SaveBackupInfoInWorkDrive(directoryManager.GetTrackedDirectoriesSet());
                }
                catch (Exception e)
                {
                    // Errors are logged and not rethrown, so a failed save still lets the timer
                    // schedule the next attempt.
                    Log.Error("Error occurred in OnBackupInfoInWorkDriveTimer", e);
                }
                finally
                {
                    // The delay is read from the config again on every run, so a changed interval
                    // applies from the next tick.
                    _backupInfoInWorkDriveTimer.Change(ConfigHolder.GetConfig().BackupInfoInWorkDriveTimer, -1);
                }
            }
        }

        private static BackupRestoreConfig InitializeConfig()
        {
            var executingAssembly = Assembly.GetExecutingAssembly();

            using (Stream stream = executingAssembly.GetManifestResourceStream(Constants.BACKUP_RESTORE_CONFIG_FILE_RESOURCE_NAME))
            {
                _backupRestoreConfig = XmlHelper.ReadXml<BackupRestoreConfig>(stream);
            }

            // Must run before any lookup, because the defaults hold system folders whose paths are
            // known only on the running machine.
            PopulatePathForSystemFolders(_backupRestoreConfig);

            return _backupRestoreConfig;
        }

        private static List<BackupFolder> PrepareBackupFoldersList(ISet<string> watchedDirectoriesSet)
        {
            var defaultBackupFolders = GetBackupRestoreConfig().DefaultBackupFolders;
            // The map is keyed by the resolved folder path; two defaults that resolve to the same
            // path make ToDictionary throw, and matching uses the default case-sensitive string
            // comparison.
            IDictionary<string, BackupFolder> defaultBackupFoldersMap = defaultBackupFolders.ToDictionary(
                backupFolder => backupFolder.FolderPath);

            var backupFoldersList = new List<BackupFolder>();
            // Output order follows the set's enumeration order, with one entry per watched
            // directory.
            foreach (var watchedDirectory in watchedDirectoriesSet)
            {
                if (defaultBackupFoldersMap.ContainsKey(watchedDirectory))
                {
                    var backupFolder = defaultBackupFoldersMap[watchedDirectory];
                    backupFoldersList.Add(backupFolder);
                }
                else
                {
                    var backupFolder = PrepareCustomBackupFolder(watchedDirectory);
                    backupFoldersList.Add(backupFolder);
                }
            }

            return backupFoldersList;
        }

        private static BackupFolder PrepareCustomBackupFolder(string watchedDirectory)
        {
            // For "D:\Projects" the name becomes "Projects"; with a trailing separator, as in
            // "D:\Projects\", Path.GetFileName returns an empty name.
            var backupFolder = new BackupFolder()
            {
                FolderPath = watchedDirectory,
                IsSystemFolder = false,
                FolderName = Path.GetFileName(watchedDirectory)
            };

            return backupFolder;
        }

        private static void PopulatePathForSystemFolders(BackupRestoreConfig backupRestoreConfig)
        {
            var backupFolders = backupRestoreConfig.DefaultBackupFolders;

            // A config without defaults is left unchanged.
            if (backupFolders == null || !backupFolders.Any())
            {
                return;
            }

            foreach (var backupFolder in backupFolders)
            {
                if (backupFolder.IsSystemFolder)
                {
                    // Any stored path is replaced; for the MyDocuments type this becomes the
                    // current user's Documents folder, so it can equal a tracked directory on this
                    // machine.
                    backupFolder.FolderPath = Environment.GetFolderPath(backupFolder.SystemFolderType);
                }
            }
        }

        #endregion
    }
}
