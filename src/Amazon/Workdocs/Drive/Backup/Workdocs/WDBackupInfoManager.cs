/*
 * Writes a description of this machine's backed-up folders to an XML file under the drive's backup
 * area, and reads such a file back for a given machine name. Saving collects the tracked
 * directories through DirectoryManager. When a path matches a default folder from the
 * backup/restore config, that configured entry is used; otherwise a plain non-system entry is
 * built from the path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Amazon.Workdocs.Drive.Backup.DAO;
using Amazon.Workdocs.Drive.Backup.Database;
using Amazon.Workdocs.Drive.Backup.DataModel;
using Amazon.Workdocs.Drive.Backup.Directory;
using Amazon.Workdocs.Drive.Backup.MyBackupInfo;
using Amazon.Workdocs.Drive.Backup.Utils;
using Amazon.Workdocs.Drive.Backup.Watcher;
using log4net;
using System.IO;

namespace Amazon.Workdocs.Drive.Backup.Workdocs
{
    public class WDBackupInfoManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(WDBackupInfoManager));
        private readonly WDPathProvider workDrivePathProvider;
        private readonly FileWatchersManager fileWatchersManager;
        private readonly object saveLock = new object();

        public WDBackupInfoManager(WDPathProvider workDrivePathProvider, FileWatchersManager fileWatchersManager)
        {
            this.workDrivePathProvider = workDrivePathProvider;
            this.fileWatchersManager = fileWatchersManager;
        }

        public void SaveBackupInfoInWorkDrive() 
        {
            // TryEnter skips a save if another one is already running rather than waiting. Exit
            // runs only on the path where the lock was taken.
            if (Monitor.TryEnter(saveLock))
            {
                try
                {
                    using (var backupContext = DatabaseManager.GetConnection())
                    {
                        ISet<string> watchedDirectoriesSet =
                            new DirectoryManager(backupContext, fileWatchersManager).GetTrackedDirectoriesSet();

                        List<BackupFolder> backupFoldersList = PrepareBackupFoldersList(watchedDirectoriesSet);

                        XmlHelper.WriteToXml(backupFoldersList, workDrivePathProvider.GetBackupInfoPath());
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including the XML write, is logged and the save is abandoned
                    // until the next call.
                    Log.Error("Error occurred in OnBackupInfoInWorkDriveTimer", ex);
                }
                finally
                {
                    Monitor.Exit(saveLock);
                }
            }
        }

        /// <summary>
        /// Exceptions from resolving or reading the file are not caught and reach the caller.
        /// </summary>
        public List<BackupFolder> GetBackupInfoFromWorkDrive(string machineName) 
        {
            string backupInfoFile = workDrivePathProvider.GetBackupInfoPathByMachineName(machineName);
            return XmlHelper.ReadXml<List<BackupFolder>>(backupInfoFile);
        }

        private static List<BackupFolder> PrepareBackupFoldersList(ISet<string> watchedDirectoriesSet) 
        {
            
            List<BackupFolder> backupFoldersList = new List<BackupFolder>();

            // Keyed by configured FolderPath, so a tracked path matches a default only when the
            // strings are exactly equal. Duplicate configured paths would throw.
            var backupDirectories = BackupRestoreConfigProvider.GetBackupRestoreConfig().DefaultBackupFolders
                .ToDictionary(backupFolder => backupFolder.FolderPath);

            foreach (string watchedDirectory in watchedDirectoriesSet)
            {
                 if (backupDirectories.ContainsKey(watchedDirectory)) 
                 {
                     BackupFolder backupFolder = backupDirectories[watchedDirectory];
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

        /// <summary>
        /// FolderName is the last path segment, so "C:\Work\Projects" gives "Projects".
        /// </summary>
        private static BackupFolder PrepareCustomBackupFolder(string watchedDirectory) => 
                new BackupFolder{
                    FolderPath = watchedDirectory,
                    IsSystemFolder = false,
                    FolderName = Path.GetFileName(watchedDirectory),
                };
        
    }
}
