/*
 * Connects lists of UIBackupFolder entries to the tracked-directory store and to the backup
 * engine. One database context is opened in the constructor, passed to the directory and status
 * managers, and handed to the engine pause and resume calls. Reading combines the default folders
 * from the backup config with any other tracked paths. Saving validates the new entries, turns
 * their marked flags into add and remove sets, commits them, then passes the tracked set to
 * BackupInfoManager. Validation problems come back as a message list, while update and engine
 * failures are logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Amazon.Workdocs.Drive.Backup.Application;
using Amazon.Workdocs.Drive.Backup.Database;
using Amazon.Workdocs.Drive.Backup.DataModel;
using Amazon.Workdocs.Drive.Backup.Directory;
using Amazon.Workdocs.Drive.Backup.MyBackupStatus;
using SolleDex.UIDataModel;
using SolleDex.Util;
using Amazon.Workdocs.Drive.Backup.MyBackupInfo;
using log4net;

namespace SolleDex.Controller
{
    class BackupDirectoriesController
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(BackupDirectoriesController));
        private readonly BackupContext _backupContext;
        private readonly IDirectoryManager _directoryManager;
        private readonly IBackupStatusManager _backupStatusManager;

        public BackupDirectoriesController()
        {
            _backupContext = DatabaseManager.GetConnection();
            _directoryManager = new DirectoryManager(_backupContext);
            _backupStatusManager = new BackupStatusManager(_backupContext);
        }

        ~BackupDirectoriesController()
        {
            // Releases the shared context only when the garbage collector finalizes the
            // controller.
            _backupContext.Dispose();
        }

        /// <summary>
        /// Default folders come first, each marked if currently tracked, followed by tracked paths
        /// that are not defaults. Every entry carries IsExistingBackup true, so the validator skips
        /// any of them that are sent back unchanged.
        /// </summary>
        public List<UIBackupFolder> GetWatchedDirectoriesList()
        {
            var folderPathToBackupFolderDictionary = GetFolderPathToBackupFolderDictionary();
            var trackedDirectoriesSet = _directoryManager.GetTrackedDirectoriesSet();
            var predefinedDirectories = GetPredefinedDirectoriesList(folderPathToBackupFolderDictionary, trackedDirectoriesSet);
            var customDirectoriesList = GetCustomDirectoriesList(folderPathToBackupFolderDictionary, trackedDirectoriesSet);
            var allFolders = new List<UIBackupFolder>();
            allFolders.AddRange(predefinedDirectories);
            allFolders.AddRange(customDirectoriesList);
            return allFolders;
        }

        /// <summary>
        /// Returns the validation messages when any apply, and null after a successful save. An
        /// exception from the update or the commit is logged and rethrown.
        /// </summary>
        public List<String> UpdateWatchedDirectories(List<UIBackupFolder>  watchedDirectoriesList)
        {
            // This one snapshot of the tracked set is used both for validation and for working out
            // what to add and remove.
            var watchedDirectoriesinDbSet = _directoryManager.GetTrackedDirectoriesSet();
            var errorsList = BackupDirectoriesValidator.ValidateNewWatchedDirectoriesList(watchedDirectoriesList, watchedDirectoriesinDbSet);
            if (errorsList != null && errorsList.Any())
            {
                return errorsList;
            }
            try
            {
                // The tracked set is read again after SaveChanges instead of reusing the earlier
                // snapshot, because that snapshot predates these changes.
                UpdateTrackingDirectories(watchedDirectoriesList, watchedDirectoriesinDbSet);
                _backupContext.SaveChanges();
                try
                {
                    BackupInfoManager.SaveBackupInfoInWorkDrive(_directoryManager.GetTrackedDirectoriesSet());
                }
                catch (Exception e)
                {
                    Log.Error("Error occurred while saving backup info in workdrive." +
                              "Will depend on timer to update it", e);
                }
            }
            catch (Exception e)
            {
                Log.Error("UpdateWatchedDirectories : Error occurred while updating watcheddirectories", e);
                throw;
            }
            return null;
        }

        public Boolean GetBackStatus()
        {
            return _backupStatusManager.GetBackupStatus();
        }

        public void UpdateBackupStatus(Boolean isBackupEnabled)
        {
            try
            {
                // True resumes the engine and false pauses it, both through the shared context.
                if (isBackupEnabled)
                {
                    ApplicationManager.EngineResume(_backupContext);
                }
                else
                {
                    ApplicationManager.EnginePause(_backupContext);
                }
            }
            catch (Exception e)
            {
                Log.Error("UpdateBackupStatus : Error occurred while updating backup statusto " + isBackupEnabled, e);
                throw;
            }
        }

        private void UpdateTrackingDirectories(List<UIBackupFolder> watchedDirectoriesList, ISet<String> watchedDirectoriesinDbSet)
        {
            ISet<String> existingDirectoriesToRemoveSet;
            ISet<String> newDirectoriesToAddSet;
            PrepareTrackingDirectoriesToUpdate(watchedDirectoriesList, watchedDirectoriesinDbSet, out existingDirectoriesToRemoveSet, out newDirectoriesToAddSet);
            _directoryManager.UpdateTrackingDirectories(existingDirectoriesToRemoveSet, newDirectoriesToAddSet);
        }

        /// <summary>
        /// Example: tracked {A, B} with input [A marked, B unmarked, C marked, D unmarked] gives
        /// remove {B} and add {C}. A is already tracked and D was never tracked, so neither
        /// changes.
        /// </summary>
        private void PrepareTrackingDirectoriesToUpdate(List<UIBackupFolder> watchedDirectoriesList,
            ISet<String> watchedDirectoriesinDbSet,
            out ISet<String> existingDirectoriesToRemoveSet,
            out ISet<String> newDirectoriesToAddSet)
        {
            existingDirectoriesToRemoveSet = new HashSet<string>();
            newDirectoriesToAddSet = new HashSet<string>();
            foreach (var uiBackupFolder in watchedDirectoriesList)
            {
                var folderPath = uiBackupFolder.FolderPath;
                if (uiBackupFolder.IsMarked)
                {
                    if (!watchedDirectoriesinDbSet.Contains(folderPath))
                    {
                        newDirectoriesToAddSet.Add(folderPath);
                    }
                }
                else if (watchedDirectoriesinDbSet.Contains(folderPath))
                {
                    existingDirectoriesToRemoveSet.Add(folderPath);
                }
            }
        }

        private List<UIBackupFolder> GetPredefinedDirectoriesList(IDictionary<string, BackupFolder> folderPathToBackupFolderDictionary,
            ISet<String> trackedDirectoriesSet)
        {
            var uiBackupFolders = new List<UIBackupFolder>();
            foreach (var item in folderPathToBackupFolderDictionary)
            {
                var folderPath = item.Key;
                var backupFolder = item.Value;
                var uiBackupFolder = UIBackupFolderBuilder.GetInstance()
                    .WithFolderPath(folderPath)
                    .WithFolderName(BackupAndRestoreUtil.PreparePathDisplayValue(folderPath))
                    .WithIsSystemFolder(backupFolder.IsSystemFolder)
                    .WithSystemFolderType(backupFolder.SystemFolderType)
                    .WithIsMarked(trackedDirectoriesSet.Contains(folderPath))
                    .WithIsExistingBackup(true)
                    .Build();
                uiBackupFolders.Add(uiBackupFolder);
            }
            return uiBackupFolders;
        }

        private List<UIBackupFolder> GetCustomDirectoriesList(IDictionary<string, BackupFolder> folderPathToBackupFolderDictionary,
            ISet<String> trackedDirectoriesSet)
        {
            var uiBackupFolders = new List<UIBackupFolder>();
            foreach (var trackedFolderPath in trackedDirectoriesSet)
            {
                // Skips paths already listed as default folders, so no path appears twice in the
                // combined list.
                if (!folderPathToBackupFolderDictionary.ContainsKey(trackedFolderPath))
                {
                    var uiBackupFolder = UIBackupFolderBuilder.GetInstance()
                        .WithFolderPath(trackedFolderPath)
                        .WithFolderName(BackupAndRestoreUtil.PreparePathDisplayValue(trackedFolderPath))
                        .WithIsSystemFolder(false)
                        .WithIsMarked(true)
                        .WithIsExistingBackup(true)
                        .Build();
                    uiBackupFolders.Add(uiBackupFolder);
                }
            }
            return uiBackupFolders;
        }

        private IDictionary<string, BackupFolder> GetFolderPathToBackupFolderDictionary()
        {
            var backupFolders = BackupInfoManager.GetBackupRestoreConfig().DefaultBackupFolders;
            // Keyed by FolderPath. ToDictionary throws ArgumentException if two default folders
            // share a path.
            IDictionary<string, BackupFolder> folderPathToBackupFolderDictionary = backupFolders.ToDictionary(backupFolder => backupFolder.FolderPath);
            return folderPathToBackupFolderDictionary;
        }

    }
}
