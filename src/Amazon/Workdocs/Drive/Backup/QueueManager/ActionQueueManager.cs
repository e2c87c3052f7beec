using System;
using System.Linq.Expressions;
using Amazon.Workdocs.Drive.Backup.DAO;
using Amazon.Workdocs.Drive.Backup.DataModel;

namespace Amazon.Workdocs.Drive.Backup.QueueManager
{
    /// <summary>
    /// Manager implementation of ActionQueue services
    /// </summary>
    class ActionQueueManager : IActionQueueManager
    {
        private readonly IActionQueueDao _actionQueueDao;

        public ActionQueueManager(BackupContext backupContext)
        {
            _actionQueueDao = new ActionQueueDao(backupContext);
        }

        /// <summary>      
        /// Gets the last entry in Action Queue
        /// </summary>
        /// <returns>Last action queue item in String format</returns>
        public String GetLastItemFromActionQ()
        {
            ActionQueue latestItem = _actionQueueDao.GetLastItemFromActionQueue();
            // Rendered as, for example, "File: a.txt - IsComplete: False".
            return $"File: {latestItem.FileName} - IsComplete: { latestItem.IsComplete}";
        }
        /// <summary>
        /// Removes all completed items from Action Queue
        /// </summary>
        public void RemoveCompletedItems()
        {
            // The same predicate drives both the existence check and the fetch, so both agree on
            // what "completed" means. The check skips the fetch when nothing is complete.
            Expression<Func<ActionQueue, bool>> isComplete = e => e.IsComplete;
            if (_actionQueueDao.ContainsAny(isComplete))
            {
                var completedItems = _actionQueueDao.GetActionQueuesByPredicates(new[] { isComplete }, null, false);
                foreach (var queueItem in completedItems)
                {
                    _actionQueueDao.Remove(queueItem);
                }
            }
        }
    }
}
