/*
 * Backs the backup-folder screen. It lists default and custom folders with their tracked state,
 * turns the user's marked and unmarked choices into additions and removals of tracked directories,
 * and reads or flips the backup-enabled flag. One database context is opened in the constructor
 * and shared by the directory and status managers. It is disposed only in the finalizer. Writes
 * reach the database through SaveChanges on that shared context. An update validates first, diffs
 * against the tracked set read from the database, saves, and then tries a remote backup-info save
 * whose failure is only logged.
 */
using log4net;
using System.Collections.Generic;
using System.Linq;
using System;
using Amazon.Workdocs.Drive.Backup.Directory;
using Amazon.Workdocs.Drive.Backup.UIDataModel;
using Amazon.Workdocs.Drive.Backup.Utils;
using Amazon.Workdocs.Drive.Backup.Validator;
using Amazon.Workdocs.Drive.Backup.Watcher;
using Amazon.Workdocs.Drive.Backup.MyBackupStatus;
using Amazon.Workdocs.Drive.Backup.Database;
using Amazon.Workdocs.Drive.Backup.MyBackupInfo;
using Amazon.Workdocs.Drive.Backup.Config;
using Amazon.Workdocs.Drive.Backup.DataModel;
using Amazon.Workdocs.Drive.Backup.Workdocs;

namespace Amazon.Workdocs.Drive.Backup.Controller
{
    public class BackupDirectoriesController
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(BackupDirectoriesController));

        /// <summary>
        /// Shared with _directoryManager and _backupStatusManager. Their changes are committed only
        /// by this class's SaveChanges calls on it.
        /// </summary>
        private readonly BackupContext _backupContext;
        private readonly IDirectoryManager _directoryManager;
        private readonly IBackupStatusManager _backupStatusManager;
        private readonly IBlacklistedPathValidator blacklistedPathValidator;
        private readonly WDBackupInfoManager wdBackupInfoManager;
        public BackupDirectoriesController(IBlacklistedPathValidator blacklistedPathValidator,WDBackupInfoManager wdBackupInfoManager, FileWatchersManager fileWatchersManager)
        {
            _backupContext = DatabaseManager.GetConnection();
            this.blacklistedPathValidator = blacklistedPathValidator;
            _directoryManager = new DirectoryManager(_backupContext, fileWatchersManager);
            _backupStatusManager = new BackupStatusManager(_backupContext);
            this.wdBackupInfoManager = wdBackupInfoManager;
        }
        /// <summary>
        /// No Dispose method exists, so the connection stays open until the garbage collector
        /// finalizes this controller.
        /// </summary>
        ~BackupDirectoriesController() {
            _backupContext.Dispose();
        }

        /// <summary>
        /// Default folders come first, each with IsMarked taken from the tracked set; tracked paths
        /// that are not default folders follow, always marked. Example: existing defaults {A, B}
        /// and tracked {B, C} give A unmarked, B marked, then C as custom and marked.
        /// </summary>
        public List<UIBackupFolder> GetWatchedDirectoriesList()
        {
            IDictionary<string, BackupFolder> folderPathToBackupFolderDictionary = GetFolderPathToBackupFolderDictionary();
            ISet<string> trackedDirectoriesSet = _directoryManager.GetTrackedDirectoriesSet();
            List<UIBackupFolder> predefinedDirectoriesList = GetPredefinedDirectoriesList(folderPathToBackupFolderDictionary, trackedDirectoriesSet);
            List<UIBackupFolder> customDirectoriesList = GetCustomDirectoriesList(folderPathToBackupFolderDictionary, trackedDirectoriesSet);
            List<UIBackupFolder> backupFolderList = new List<UIBackupFolder>();
            backupFolderList.AddRange(predefinedDirectoriesList);
            backupFolderList.AddRange(customDirectoriesList);

            return backupFolderList;
        }

        /// <summary>
        /// Returns the validator's messages when there are any, or null on success. Failures while
        /// updating or saving are logged and rethrown. Validation and the diff both use the tracked
        /// set read here, before any change.
        /// </summary>
        public List<string> UpdateWatchedDirectories(List<UIBackupFolder> watchedDirectoriesList)
        {
            ISet<string> watchedDirectoriesinDbSet = _directoryManager.GetTrackedDirectoriesSet();
            List<string> validationMessages = BackupDirectoriesValidator.ValidateNewWatchedDirectoriesList(watchedDirectoriesList, watchedDirectoriesinDbSet, blacklistedPathValidator);
            // A null or empty message list both count as valid input.
            if (validationMessages != null && validationMessages.Any())
            {
                return validationMessages;
            }
            try
            {
                UpdateTrackingDirectories(watchedDirectoriesList, watchedDirectoriesinDbSet);
                // The directory changes are committed before the remote save is tried, so a
                // failure there does not undo them.
                _backupContext.SaveChanges();
                try
                {
                    // Exceptions here are caught and logged, so the update still counts as
                    // successful and null is returned.
                    wdBackupInfoManager.SaveBackupInfoInWorkDrive();
                }
                catch (Exception exc)
                {
                    Log.Error("Error occurred while saving backup info in workdrive.Will depend on timer to update it",exc);
                }
            }           
            catch (Exception exc)
            {
                Log.Error("UpdateWatchedDirectories : Error occurred while updating watcheddirectories", exc);
                throw;
            }

            // null signals success; callers tell success from rejection by null versus a message
            // list.
            return null;
        }       

        public bool GetBackStatus()
        {
            return _backupStatusManager.GetBackupStatus();
        }


        /// <summary>
        /// true enables backup and false disables it. The change is persisted at once, and any
        /// error is logged with the requested value and rethrown.
        /// </summary>
        public void UpdateBackupStatus(bool isBackupEnabled)
        {
            try
            {
                if (isBackupEnabled)
                {
                    _backupStatusManager.EnableBackup();
                }
                else
                {
                    _backupStatusManager.DisableBackup();
                }
                _backupContext.SaveChanges();
            }
            catch (Exception exc)
            {
                Log.Error("UpdateBackupStatus : Error occurred while updating backup statusto "+ (isBackupEnabled), exc);
                throw;
            }
        }

        /// <summary>
        /// Computes the add and remove sets, then hands both to the directory manager in one call.
        /// </summary>
        private void UpdateTrackingDirectories(List<UIBackupFolder> watchedDirectoriesList, ISet<string> watchedDirectoriesinDbSet)
        {
            PrepareTrackingDirectoriesToUpdate(watchedDirectoriesList, watchedDirectoriesinDbSet, out var existingDirectoriesToRemoveSet, 
                out var newDirectoriesToAddSet);
            _directoryManager.UpdateTrackingDirectories(existingDirectoriesToRemoveSet, newDirectoriesToAddSet);
        }

        /// <summary>
        /// Diffs the UI list against the database set. A marked path not yet tracked is added, and
        /// an unmarked path that is tracked is removed. Marked-and-tracked and
        /// unmarked-and-untracked paths are no-ops, as are tracked paths absent from the list.
        /// Example: tracked {A, B} with list [A marked, B unmarked, C marked] gives remove {B} and
        /// add {C}.
        /// </summary>
        private void PrepareTrackingDirectoriesToUpdate(List<UIBackupFolder> watchedDirectoriesList, ISet<string> watchedDirectoriesinDbSet,
                                                         out ISet<string> existingDirectoriesToRemoveSet, out ISet<string> newDirectoriesToAddSet)
        {
            existingDirectoriesToRemoveSet = new HashSet<string>();
            newDirectoriesToAddSet = new HashSet<string>();
            // Using sets means a path repeated in the list is added or removed at most once.
            foreach (UIBackupFolder watchedDirectory in watchedDirectoriesList)
            {
                string folderPath = watchedDirectory.FolderPath;
                if (watchedDirectory.IsMarked)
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
      
        /// <summary>
        /// One row per existing default folder, tracked or not, so the user can toggle it.
        /// IsExistingBackup is set true for every row.
        /// </summary>
        private List<UIBackupFolder> GetPredefinedDirectoriesList(IDictionary<string, BackupFolder> folderPathToBackupFolderDictionary, 
                                    ISet<string> trackedDirectoriesSet)
        {
            List<UIBackupFolder> predefinedDirectories = new List<UIBackupFolder>();
            foreach (KeyValuePair<string, BackupFolder> folderPathEntry in folderPathToBackupFolderDictionary)
            {
                string folderPath = folderPathEntry.Key;
                BackupFolder predefinedBackupFolder = folderPathEntry.Value;
                UIBackupFolder uiBackupFolder = UIBackupFolderBuilder.GetInstance().WithFolderPath(folderPath)
                                                                        .WithFolderName(BackupAndRestoreUtil.PreparePathDisplayValue(folderPath))
                                                                        .WithIsSystemFolder(predefinedBackupFolder.IsSystemFolder)
                                                                        .WithSystemFolderType(predefinedBackupFolder.SystemFolderType)
                                                                        .WithIsMarked(trackedDirectoriesSet.Contains(folderPath))
                                                                        .WithIsExistingBackup(true)
                                                                        .Build();
                predefinedDirectories.Add(uiBackupFolder);
            }

            return predefinedDirectories;
        }

        /// <summary>
        /// Builds rows only for tracked paths missing from the default-folder map, so a path never
        /// appears in both lists.
        /// </summary>
        private List<UIBackupFolder> GetCustomDirectoriesList(IDictionary<string, BackupFolder> folderPathToBackupFolderDictionary, 
                                                        ISet<string> trackedDirectoriesSet)
        {
            List<UIBackupFolder> customDirectories = new List<UIBackupFolder>();
            foreach (string trackedDirectory in trackedDirectoriesSet)
            {
                // A tracked default folder whose local directory no longer exists is missing from
                // the map, so it shows here as a custom folder.
                if (!(folderPathToBackupFolderDictionary.ContainsKey(trackedDirectory)))
                {
                    UIBackupFolder uiBackupFolder = UIBackupFolderBuilder.GetInstance().WithFolderPath(trackedDirectory)
                                                                            .WithFolderName(BackupAndRestoreUtil.PreparePathDisplayValue(trackedDirectory))
                                                                            .WithIsSystemFolder(false)
                                                                            .WithIsMarked(true)
                                                                            .WithIsExistingBackup(true)
                                                                            .Build();
                    customDirectories.Add(uiBackupFolder);
                }
            }

            return customDirectories;
        }

        /// <summary>
        /// Maps the configured default folders by path, keeping only those whose local directory
        /// exists. Two config entries with the same FolderPath would make Add throw
        /// ArgumentException.
        /// </summary>
        private IDictionary<string, BackupFolder> GetFolderPathToBackupFolderDictionary()
        {
            List<BackupFolder> predefinedBackupFoldersList = BackupRestoreConfigProvider.GetBackupRestoreConfig().DefaultBackupFolders;
            IDictionary<string, BackupFolder> folderPathToBackupFolderDictionary = new Dictionary<string, BackupFolder>();
            foreach (BackupFolder backupFolder in predefinedBackupFoldersList)
            {
                if(!System.IO.Directory.Exists(backupFolder.FolderPath))
                {
                    Log.Info("Skipping " + backupFolder.FolderPath + " as default folder as the local folder does not exist");
                }
                else
                {
                    folderPathToBackupFolderDictionary.Add(backupFolder.FolderPath, backupFolder);
                }
            }

            return folderPathToBackupFolderDictionary;
        }
    }
}
