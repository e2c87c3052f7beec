/*
 * Folds raw file-system events into the staging queue, the stage between watched events and backup
 * actions. ProcessEventQueue loads the incomplete events in TimeStamp order, writes one report
 * line per event, then lets each change type merge with the latest staging entry for the same file
 * or add a new one. Events marked complete are removed at the end, and the report lines are
 * returned to the caller. Any failure is rethrown as a BackupOperationException that carries the
 * event being handled.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Amazon.Workdocs.Drive.Backup.DAO;
using Amazon.Workdocs.Drive.Backup.DataModel;
using IxbeRex.Exceptions;
using log4net;
using Newtonsoft.Json;

namespace Amazon.Workdocs.Drive.Backup.QueueProcessors
{
    internal class EventQueueProcessor : CommonQueueProcessor, IEventQueueProcessor
    {
        private readonly IEventQueueDao _eventQueueDao;
        private readonly IStagingQueueDao _stagingQueueDao;

        private static readonly ILog Log = LogManager.GetLogger(typeof(EventQueueProcessor));

        public EventQueueProcessor(BackupContext backupContext)
        {
            _eventQueueDao = new EventQueueDao(backupContext);
            _stagingQueueDao = new StagingQueueDao(backupContext);
        }
        
        public List<string> ProcessEventQueue()
        {
            Log.Debug("Processing Event Queue");

            EventQueue record = null;
            
            try
            {
                var entries = _eventQueueDao.GetEventQueuesByPredicates(
                    new Expression<Func<EventQueue, bool>>[] {(e) => !e.IsComplete}, e => e.TimeStamp);

                var results = new List<string>();

                foreach (var entry in entries)
                {
                    // Pads the path to 60 characters so the TimeStamp values line up in column
                    // form.
                    results.Add(string.Format("File: {0} TimeStamp: {1}", entry.FilePath.PadRight(60, ' '), entry.TimeStamp));
                }

                foreach (var e in entries)
                {
                    // Reloads the event by its id and passes it on as record: IsComplete is set on
                    // this copy, while the loaded entry e supplies the fields being read.
                    record = _eventQueueDao.GetSingleOrDefaultByPredicate(q => q.EventQueueId == e.EventQueueId);
                    
                    switch (e.ChangeType)
                    {
                        case "Create":
                            ProcessCreatedRecord(record, e, results);
                            break;
                        case "Change":
                            ProcessedChangedRecord(record, e);
                            break;
                        case "Rename":
                            ProcessRenamedRecord(record, e);
                            break;
                        case "Delete":
                            ProcessDeletedRecord(record, e);
                            break;
                        // Events of an unknown type stay incomplete, so they are kept and loaded
                        // again on the next call.
                        default:
                            Log.DebugFormat("Unhandled EventQueue ChangeType encountered: {0}", e.ChangeType);
                            break;
                    }
                }

                // Cleared so that a failure while removing events serializes null instead of the
                // last event.
                record = null;
                ClearProcessedRecordsFromEventQueue();
                return results;
            }
            catch (Exception ex)
            {
                throw new BackupOperationException(JsonConvert.SerializeObject(record), ex);
            }
        }

        private void ProcessCreatedRecord(EventQueue record, EventQueue e, List<string> results)
        {
            // Matching is by FileName, not path, so a file deleted in one folder and created under
            // the same name in another is caught here.
            if (_stagingQueueDao.ContainsAny(q => q.FileName == e.FileName))
            {
                var lastStatus = _stagingQueueDao.GetLastOrDefaultByPredicate(q => q.FileName == e.FileName);

                // If the pending upload is for a different path with the same name, a second
                // upload is added for the new path. The event is complete either way.
                if (lastStatus.Action == "UPLOAD")
                {
                    if (lastStatus.FilePath != e.FilePath)
                    {
                        AddStagingQueue("UPLOAD", null, null, e.FilePath, e.FileName);
                    }
                    results.Add(string.Format("Last entry for {0} was UPLOAD - do nothing", e.FileName));
                    record.IsComplete = true;
                }

                // Turns the pending delete into a move. Example: DELETE /x/a.txt, then Create
                // /y/a.txt, gives MOVE with OldFilePath /x/a.txt and FilePath /y/a.txt. Any other
                // last action leaves the event incomplete.
                if (lastStatus.Action == "DELETE")
                {
                    results.Add(string.Format("Last entry for {0} was DELETE - this is a MOVE", e.FileName));
                    lastStatus.Action = "MOVE";
                    lastStatus.OldFilePath = lastStatus.FilePath;
                    lastStatus.OldFileName = lastStatus.FileName;
                    lastStatus.FilePath = e.FilePath;
                    lastStatus.FileName = e.FileName;
                    record.IsComplete = true;
                }
            }
            else
            {
                results.Add(string.Format("No previous entries for {0} in StagingQueue : Upload Action", e.FileName));
                AddStagingQueue("UPLOAD", null, null, e.FilePath, e.FileName);
                record.IsComplete = true;
            }
        }
        
        private void ProcessedChangedRecord(EventQueue record, EventQueue e)
        {
            if (_stagingQueueDao.ContainsAny(q => q.FilePath == e.FilePath))
            {
                var lastStatus = _stagingQueueDao.GetLastOrDefaultByPredicate(q => q.FilePath == e.FilePath);

                // A change to a file that already has an upload pending needs no new entry.
                if (lastStatus.Action == "UPLOAD")
                {
                    record.IsComplete = true;
                }
                else if (lastStatus.Action == "RENAME")
                {
                    // A pending rename becomes a plain upload of the changed file at its current
                    // path, dropping the old path.
                    lastStatus.Action = "UPLOAD";
                    lastStatus.OldFilePath = null;
                    lastStatus.OldFileName = null;
                    lastStatus.FilePath = e.FilePath;
                    lastStatus.FileName = e.FileName;
                    record.IsComplete = true;
                }
                else
                {
                    AddStagingQueue("UPLOAD", null, null, e.FilePath, e.FileName);
                    record.IsComplete = true;
                }
            }
            else
            {
                AddStagingQueue("UPLOAD", null, null, e.FilePath, e.FileName);
                record.IsComplete = true;
            }
        }
        
        private void ProcessRenamedRecord(EventQueue record, EventQueue e)
        {
            // Looks for a pending entry at the event's old path, so a chain of renames keeps
            // following one entry.
            if (_stagingQueueDao.ContainsAny(q => q.FilePath == e.OldFilePath))
            {
                var lastStatus = _stagingQueueDao.GetLastOrDefaultByPredicate(q => q.FilePath == e.OldFilePath);
                // Retargets a pending upload or move to the new name. Example: UPLOAD /a/x.txt,
                // then rename to /a/y.txt, leaves UPLOAD /a/y.txt. For any other action the event
                // stays incomplete.
                if (lastStatus.Action == "UPLOAD" || lastStatus.Action == "MOVE")
                {
                    lastStatus.FilePath = e.FilePath;
                    lastStatus.FileName = e.FileName;
                    record.IsComplete = true;
                }
            }
            else
            {
                AddStagingQueue("RENAME", e.OldFilePath, e.OldFileName, e.FilePath, e.FileName);
                record.IsComplete = true;
            }
        }
        
        private void ProcessDeletedRecord(EventQueue record, EventQueue e)
        {
            if (_stagingQueueDao.ContainsAny(q => q.FilePath == e.FilePath))
            {
                var lastStatus = _stagingQueueDao.GetLastOrDefaultByPredicate(q => q.FilePath == e.FilePath);
                if (lastStatus != null)
                {
                    if (lastStatus.Action == "UPLOAD")
                    {
                        // Cancels the pending upload by marking the staging entry complete. The
                        // event itself is left incomplete here and stays in the queue.
                        lastStatus.IsComplete = true;
                    }

                    if (lastStatus.Action == "DELETE")
                    {
                        record.IsComplete = true;
                    }
                }
            }
            else
            {
                AddStagingQueue("DELETE", null, null, e.FilePath, e.FileName);
                record.IsComplete = true;
            }
        }

        private void ClearProcessedRecordsFromEventQueue()
        {
            // Selects every event with IsComplete set, including ones completed earlier but not
            // yet removed.
            var processedStagingQueueEntries = _eventQueueDao.GetEventQueuesByPredicates(
                new Expression<Func<EventQueue, bool>>[] {(q) => q.IsComplete}, null);

            foreach (var entry in processedStagingQueueEntries)
            {
                _eventQueueDao.Remove(entry);
            }
        }
        
        private void AddStagingQueue(string actionType, string oldFilePath, string oldFileName,
            string filePath, string fileName)
        {
            Log.Debug($"StagingQ: {actionType}, {oldFilePath}, {oldFileName}, {filePath}, {fileName}");
            _stagingQueueDao.AddStagingQueue(actionType, oldFilePath, oldFileName, filePath, fileName);
            Log.Debug("StagingQ updated");
        }
        
        /// <summary>
        /// Empty override, so no dedupe step runs on event entries.
        /// </summary>
        internal override void DedupeConsecutiveUploads(IGenericQueueEntry[] array)
        {
        }
    }
}
