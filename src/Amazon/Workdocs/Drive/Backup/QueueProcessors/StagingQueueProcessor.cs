/*
 * Moves pending staging entries into the action queue after filtering them. ProcessStagingQueue
 * loads incomplete entries by StagingQueueId, reads each file's extension and size from disk, and
 * drops entries whose file type is excluded or whose path is blacklisted. Every entry it handles,
 * kept or dropped, is marked complete and then removed from the staging queue. Any failure is
 * rethrown as a BackupOperationException that carries the entry being handled.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using Amazon.Workdocs.Drive.Backup.DAO;
using Amazon.Workdocs.Drive.Backup.DataModel;
using Amazon.Workdocs.Drive.Backup.Utils;
using Amazon.Workdocs.Drive.Backup.Validator;
using IxbeRex.Exceptions;
using log4net;
using Newtonsoft.Json;

namespace Amazon.Workdocs.Drive.Backup.QueueProcessors
{
    internal class StagingQueueProcessor : CommonQueueProcessor, IStagingQueueProcessor
    {
        private readonly IStagingQueueDao _stagingQueueDao;
        private readonly IActionQueueDao _actionQueueDao;
        private readonly IBlacklistedPathValidator _blacklistedPathValidator;

        private static readonly ILog Log = LogManager.GetLogger(typeof(StagingQueueProcessor));

        public StagingQueueProcessor(BackupContext backupContext, IBlacklistedPathValidator blacklistedPathValidator)
        {
            _stagingQueueDao = new StagingQueueDao(backupContext);
            _actionQueueDao = new ActionQueueDao(backupContext);
            _blacklistedPathValidator = blacklistedPathValidator;
        }
        
        public void ProcessStagingQueue()
        {
            Log.Debug("Processing Staging Queue");

            StagingQueue record = null;

            try
            {
                var entries = _stagingQueueDao.GetStagingQueuesByPredicates(
                    new Expression<Func<StagingQueue, bool>>[] { (e) => e.IsComplete == false }, e => e.StagingQueueId, true );

                DedupeConsecutiveUploads(entries);

                foreach (var file in entries)
                {
                    if (!file.IsComplete)
                    { 
                        // The reloaded record receives IsComplete, while the action fields are
                        // copied from the loaded entry file.
                        record = _stagingQueueDao.GetSingleOrDefaultByPredicate(q => q.StagingQueueId == file.StagingQueueId);

                        string fileExtension = string.Empty;
                        long length = 0;

                        // DELETE entries skip the disk lookup because the file is expected to be
                        // gone, so they keep an empty extension and a length of 0.
                        if (!(record.Action.Equals("DELETE", StringComparison.InvariantCultureIgnoreCase))) 
                        {
                            try
                            {
                                FileInfo fs = new FileInfo(file.FilePath);
                                fileExtension = Path.GetExtension(file.FilePath);
                                // Length throws when the file is missing. The extension has
                                // already been read by then, so the type check still applies and
                                // the action entry gets size 0.
                                length = fs.Length;
                            }
                            catch (Exception ex)
                            {
                                Log.Warn("FS Operation: " + record.Action + " fileInfo missing: filepath '" + file.FilePath + "', fileExtension '" +
                                    fileExtension + "'", ex);
                            }
                        }

                        // The extension check runs before the path check, so an excluded type is
                        // reported as a file-type warning even when its path is also blacklisted.
                        if (FileUtils.CheckFileTypeExclusions(fileExtension))
                        {
                            Log.Warn("Unsupported Filetype: " + fileExtension.ToUpper() + " is not supported by Backup");
                        }
                        else if (_blacklistedPathValidator.IsPathBlacklisted(file.FilePath))
                        {
                            Log.Warn("Unsupported Path: " + file.FilePath + " is not supported by Backup");
                        }
                        else
                        {

                            _actionQueueDao.AddActionQueue(
                                    file.Action
                                    , file.OldFilePath
                                    , file.OldFileName
                                    , file.FilePath
                                    , file.FileName
                                    , length);
                        }
                           
                        // Set on excluded and blacklisted entries too, so they are removed without
                        // ever reaching the action queue.
                        record.IsComplete = true;
                    }
                }

                // Cleared so that a failure during cleanup serializes null instead of the last
                // entry.
                record = null;
                ClearProcessedRecordsFromStagingQueue();
            }
            catch (Exception ex)
            {
                throw new BackupOperationException(JsonConvert.SerializeObject(record), ex);
            }
        }
        
        private void ClearProcessedRecordsFromStagingQueue()
        {
            var processedStagingQueueEntries = _stagingQueueDao.GetStagingQueuesByPredicates(
                    new Expression<Func<StagingQueue, bool>>[] {(q) => q.IsComplete == true}, null, false);

            foreach (var entry in processedStagingQueueEntries)
            {
                _stagingQueueDao.Remove(entry);
            }
        }

    }
}
