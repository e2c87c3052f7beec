/*
 * Turns file system watcher notifications into rows in the backup database's event queue. Each
 * handler opens its own database context. It skips paths that are blacklisted or whose type is
 * excluded, queues the change type with the old and new path and name, then saves. Exceptions
 * inside a handler are logged, not rethrown.
 */
using System;
using System.IO;
using Amazon.Workdocs.Drive.Backup.DAO;
using Amazon.Workdocs.Drive.Backup.Database;
using Amazon.Workdocs.Drive.Backup.DataModel;
using Amazon.Workdocs.Drive.Backup.Utils;
using Amazon.Workdocs.Drive.Backup.Validator;
using log4net;

namespace Amazon.Workdocs.Drive.Backup.Watcher
{
    public class FileWatcherEventManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FileWatcherEventManager));
        private readonly IBlacklistedPathValidator blacklistedPathValidator;

        public FileWatcherEventManager(IBlacklistedPathValidator blacklistedPathValidator)
        {
            this.blacklistedPathValidator = blacklistedPathValidator;
        }

        public void Watcher_Created(object sender, FileSystemEventArgs e)
        {
            try
            {
                using (var backupContext = DatabaseManager.GetConnection())
                {
                    try
                    {
                        // Directories raise Created too, but File.Exists is false for them, so
                        // only files are queued. SaveChanges still runs with nothing added.
                        if (File.Exists(e.FullPath))
                        {
                            var fileInfo = new FileInfo(e.FullPath);
                            if(!FileUtils.CheckFileTypeExclusions(fileInfo.Extension) && !blacklistedPathValidator.IsPathBlacklisted(fileInfo.FullName))
                            {
                                AddEventQueue("Create", null, null, e.FullPath, fileInfo.Name, backupContext);
                            }
                        }
                        backupContext.SaveChanges();
                    }
                    catch (Exception exception)
                    {
                        Log.Error("Error occurred in Watcher_Created", exception);
                    }
                }
            }
            catch (FileNotFoundException exception)
            {
                Log.Error(exception.Message);
            }
        }

        public void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            // Checked before any connection is opened, so a file that is already gone, or a
            // directory, is ignored at no database cost.
            if (!File.Exists(e.FullPath)) 
            {
                return;
            }

            using (var backupContext = DatabaseManager.GetConnection()) {
                try
                {
                    var fileInfo = new FileInfo(e.FullPath);
                    if(!FileUtils.CheckFileTypeExclusions(fileInfo.Extension) && !blacklistedPathValidator.IsPathBlacklisted(fileInfo.FullName))
                    {
                        AddEventQueue("Change", null, null, e.FullPath, fileInfo.Name, backupContext);
                    }
                    backupContext.SaveChanges();
                }
                catch (Exception exception)
                {
                    Log.Error("Error occurred in Watcher_Changed", exception);
                }
            }
        }

        public void Watcher_Deleted(object sender, FileSystemEventArgs e) 
        {
            using (var backupContext = DatabaseManager.GetConnection()) {
                try
                {
                    // The file no longer exists, so the extension is taken from the path string
                    // rather than from a FileInfo.
                    if (!blacklistedPathValidator.IsPathBlacklisted(e.FullPath) && !FileUtils.CheckFileTypeExclusions(Path.GetExtension(e.FullPath)))
                        AddEventQueue("Delete", null, null, e.FullPath, e.Name, backupContext);
                    backupContext.SaveChanges();
                }
                catch (Exception exception)
                {
                    Log.Error("Error occurred in Watcher_Deleted", exception);
                }
            }
        }

        public void Watcher_Rename(object sender, RenamedEventArgs e)
        {
            // A rename touching a blacklisted path on either side is dropped entirely, before a
            // connection is opened.
            if (blacklistedPathValidator.IsPathBlacklisted(e.OldFullPath) || blacklistedPathValidator.IsPathBlacklisted(e.FullPath))
                return;

            using (var context = DatabaseManager.GetConnection())
            {
                try
                {
                    // Exclusion is tested on both the old and the new full path, and a match on
                    // either one skips queuing.
                    if (!(FileUtils.CheckFileTypeExclusions(e.OldFullPath) || FileUtils.CheckFileTypeExclusions(e.FullPath)))
                        AddEventQueue("Rename", e.OldFullPath, e.OldName, e.FullPath, e.Name, context);

                    context.SaveChanges();
                }
                catch (Exception exception)
                {
                    Log.Error("Error occurred in Watcher_Rename", exception);
                }
            }
        }

        /// <summary>
        /// A new DAO is created over the handler's context for each event. Nothing is persisted
        /// until the handler calls SaveChanges.
        /// </summary>
        private void AddEventQueue(string changeType, string oldFilePath, string oldFileName, string filePath, string fileName, BackupContext backupContext)
        {
            IEventQueueDao eventQueueDao = new EventQueueDao(backupContext);
            eventQueueDao.AddEventQueue(changeType, oldFilePath, oldFileName, filePath, fileName);
        }
    }
}
