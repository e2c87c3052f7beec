/*
 * Turns pending action-queue entries into file operations on the backup copy. ProcessActionQueue
 * loads the incomplete entries, dispatches each by its Action text, and marks handled ones
 * complete on the loaded entities. WDPathProvider maps each source path to its backup location,
 * File and Directory calls do the copying and moving, and counts go into one metrics report. Any
 * failure is rethrown as a BackupOperationException that carries the entry being handled,
 * serialized to JSON.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using Amazon.Workdocs.Drive.Backup.DAO;
using Amazon.Workdocs.Drive.Backup.DataModel;
using Amazon.Workdocs.Drive.Backup.Workdocs;
using IxbeRex.Exceptions;
using IxbeRex.Metrics;
using log4net;
using Newtonsoft.Json;

namespace Amazon.Workdocs.Drive.Backup.QueueProcessors
{
    using Directory = System.IO.Directory;

    internal class ActionQueueProcessor: CommonQueueProcessor, IActionQueueProcessor
    {
        private readonly IActivityFeedDao _activityFeedDao;
        private readonly IActionQueueDao _actionQueueDao;
        private readonly WDPathProvider wdPathProvider;
        private readonly MetricsReport report;
        private static readonly ILog Log = LogManager.GetLogger(typeof(ActionQueueProcessor));

        public ActionQueueProcessor(BackupContext backupContext, WDPathProvider wdPathProvider,IMetricsReporter reporter )
        {
            _activityFeedDao = new ActivityFeedDao(backupContext);
            _actionQueueDao = new ActionQueueDao(backupContext);
            this.wdPathProvider = wdPathProvider;
            // One report is made per processor and shared by every call, so counts from all runs
            // on this instance add up in it.
            report = reporter.CreateReport("Backup.ProcessActionQueue");
        }
        
        public void ProcessActionQueue()
        {
            Log.Info("Processing Action Queue");

            // Holds the entry being handled so the catch block can serialize it; it stays null if
            // loading the queue fails.
            ActionQueue record = null;

            try
            {
                var entries = _actionQueueDao.GetActionQueuesByPredicates(
                            new Expression<Func<ActionQueue, bool>>[] { (e) => e.IsComplete == false }
                            , e => e.ActionQueueId
                            , true);

                // Runs before the loop, which is why the loop still checks IsComplete on each
                // entry.
                DedupeConsecutiveUploads(entries);

                Log.Info($"{entries.Length} items in Action Queue");

                foreach (var entry in entries)
                {
                    record = entry;
                    if (entry.IsComplete == false)
                    {
                        // An Action that matches no case is left incomplete, so it is loaded again
                        // on the next run.
                        switch (entry.Action)
                        {
                            case "UPLOAD":
                                UploadFile(entry);
                                break;
                            case "MOVE":
                            case "RENAME":
                                MoveOrRenameFile(entry);
                                break;
                            case "DELETE":
                                DeleteFile(entry);
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new BackupOperationException(JsonConvert.SerializeObject(record), ex);
            }
        }

        private void UploadFile(ActionQueue file)
        {
            // The entry is marked complete only when the upload reports success, and BytesUploaded
            // adds the stored FileSize, not a size read now.
            if (UploadFileToBackup(file.FilePath))
            {
                report.AddCount("FileUploaded", 1);
                report.AddCount("BytesUploaded", file.FileSize);
                file.IsComplete = true;
            }
        }
        
        private void MoveOrRenameFile(ActionQueue file)
        {

            // The check uses the old path's backup location: if a file or folder is there it is
            // moved; otherwise the new path is uploaded as a fresh copy.
            string backupLocation = wdPathProvider.GenerateBackupPath(file.OldFilePath);

            if (File.Exists(backupLocation) == true || Directory.Exists(backupLocation) == true)
            {
                MoveOrRenameFileOnBackup(file.OldFilePath, file.FilePath);
                // A successful move also adds FileOrFolderMovedOrRenamed inside
                // MoveOrRenameFileOnBackup, so each move counts in both counters.
                report.AddCount("FileMovedOrRenamed", 1);
            }
            else
            {
                Log.Info("Remote file not found, uploading file");
                UploadFile(file);
            }

            // Set on both branches, so the entry is complete even when the fallback upload took
            // the other path.
            file.IsComplete = true;
        }

        private void DeleteFile(ActionQueue file)
        {
            file.IsComplete = true;
        }

        private long CheckUploadQueueSize()
        {
            long count = 0;
            
            var entries = _actionQueueDao.GetActionQueuesByPredicates(
                new Expression<Func<ActionQueue, bool>>[] { (e) => e.IsComplete == false }
                , null
                , true
                );
                
            foreach (var entry in entries)
            {
                if (entry.Action == "UPLOAD")
                {
                    count += entry.FileSize;
                }
            }
            
            return count;
        }
        
        private void SplitQueue()
        {
            long defaultQueueThreshold = Config.ConfigHolder.GetConfig().DefaultQueueThreshold;
            long queueSize = 0;

            ActionQueue record = null;
            
            try
            {
                var entries = _actionQueueDao.GetActionQueuesByPredicates(
                    new Expression<Func<ActionQueue, bool>>[] { (e) => e.IsComplete == false
                           ,(e) => e.Action == "UPLOAD"}
                    ,e => e.FileSize
                    , true
                );

                while (queueSize <= defaultQueueThreshold)
                {
                    foreach (var actionQueueEntry in entries)
                    {
                        record = actionQueueEntry;
      
                        var actionQ = _actionQueueDao.GetSingleOrDefaultByPredicate(q => q.ActionQueueId == actionQueueEntry.ActionQueueId);
                        queueSize+=actionQueueEntry.FileSize;
                        UploadFileToBackup(actionQueueEntry.FilePath);
                        actionQ.IsComplete = true;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new BackupOperationException(JsonConvert.SerializeObject(record), ex);
            }
        }

        /// <summary>
        /// Returns true on every path: when the source no longer exists, when it vanishes during
        /// the copy, and after a copy. Callers therefore mark the entry complete in all three
        /// cases.
        /// </summary>
        private bool UploadFileToBackup(string filePath)
        {
            string source = filePath;
            string backupLocation = wdPathProvider.GenerateBackupPath(filePath);
            FileInfo fileInfo = new FileInfo(backupLocation);
            // FileInfo.Directory gives the parent folder of the backup file, which is created
            // first because File.Copy needs the target folder to exist.
            string backupFolder = fileInfo.Directory.ToString();
            
            if (File.Exists(source))
            {
                if (!Directory.Exists(backupFolder))
                {
                    Directory.CreateDirectory(backupFolder);
                }

                try
                {
                    // The overwrite flag lets a later upload of the same path replace the earlier
                    // backup copy.
                    File.Copy(source, backupLocation, true);
                }
                catch (FileNotFoundException ex)
                {
                    //If the file was gone when we tried to upload it, we get a FNF exception. We swallow the exception and move on, ignoring the file.
                    Log.Error("Unable to find file when trying to copy to Workdrive", ex);
                    return true;
                }

                Log.Info($"Uploaded {source} to {backupLocation}");
                // The activity feed gets a line only after a copy completes, not when the file is
                // skipped or lost.
                _activityFeedDao.AddToActivityFeed($"Upload complete: {source}");
            }

            return true;
        }
        
        private void MoveOrRenameFileOnBackup(string oldFilePath, string newFilePath)
        {
            string oldBackupLocation = wdPathProvider.GenerateBackupPath(oldFilePath);
            string newBackupLocation = wdPathProvider.GenerateBackupPath(newFilePath);
            FileInfo fileInfo = new FileInfo(newBackupLocation);
            string newBackupFolder = fileInfo.Directory.ToString();
            
            // A folder is moved whole by Directory.Move, with no parent folder created for it;
            // only the file branch below creates the target folder.
            if (Directory.Exists(oldBackupLocation))
            {
                Directory.Move(oldBackupLocation, newBackupLocation);
                report.AddCount("FileOrFolderMovedOrRenamed", 1);
                return;
            }
            
            if (!Directory.Exists(newBackupFolder))
            {
                Directory.CreateDirectory(newBackupFolder);
            }

            // The file branch needs the target folder created first, because File.Move fails when
            // the destination folder is missing.
            File.Move(oldBackupLocation, newBackupLocation);
            report.AddCount("FileOrFolderMovedOrRenamed", 1);
        }

    }
}
