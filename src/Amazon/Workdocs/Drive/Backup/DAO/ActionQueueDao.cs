/*
 * Stores and queries file-action records (action type, old and new path and name, size, completion
 * flag) in the shared BackupContext. AddActionQueue appends an entry marked incomplete. The query
 * methods build LINQ queries over the same ActionQueue set, and Remove deletes one entry. None of
 * these methods saves the context itself.
 */
using Amazon.Workdocs.Drive.Backup.DataModel;
using log4net;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Amazon.Workdocs.Drive.Backup.DAO
{
    internal class ActionQueueDao : GenericDao<ActionQueue>, IActionQueueDao
    {
        /// <summary>
        /// Same context that is passed to the base constructor; it is held again here because the
        /// base class keeps its own copy private.
        /// </summary>
        private readonly BackupContext _backupContext;
        private static readonly ILog Log = LogManager.GetLogger(typeof(ActionQueueDao));
        
        public ActionQueueDao(BackupContext backupContext) : base(backupContext)
        {
            _backupContext = backupContext;
        }


        /// <summary>
        /// Add action to action queue
        /// </summary>
        /// <param name="actionType"></param>
        /// <param name="oldFilePath"></param>
        /// <param name="oldFileName"></param>
        /// <param name="filePath"></param>
        /// <param name="fileName"></param>
        /// <param name="fileSize"></param>
        public void AddActionQueue(string actionType, string oldFilePath, string oldFileName, string filePath, string fileName, long fileSize)
        {
            // Logs all six arguments at debug level before the entry is added.
            Log.Debug(string.Format("ActionQ: {0}, {1}, {2}, {3}, {4}, {5}", actionType, oldFilePath, oldFileName, filePath, fileName, fileSize));
            // New entries always start with IsComplete false, and ActionQueueId is not set here;
            // the entry is only added to the context's set.
            _backupContext.ActionQueue.Add(new ActionQueue
            {
                Action = actionType,
                OldFilePath = oldFilePath,
                OldFileName = oldFileName,
                FilePath = filePath,
                FileName = fileName,
                FileSize = fileSize,
                IsComplete = false,
            });
            Log.Debug("ActionQ updated");
        }

        /// <summary>
        /// Get action queues by predicates
        /// </summary>
        /// <param name="wherePredicates"></param>
        /// <param name="orderByPredicate"></param>
        /// <param name="getDistinctRows"></param>
        /// <returns></returns>
        public ActionQueue[] GetActionQueuesByPredicates(Expression<Func<ActionQueue, bool>>[] wherePredicates, Expression<Func<ActionQueue, long>> orderByPredicate,
            bool getDistinctRows)
        {
            var dbSet = _backupContext.ActionQueue;
            // Starts as null so that the first step applied can start from the full set; each
            // later step is applied to the query built so far.
            IQueryable<ActionQueue> order = null;
            if (wherePredicates != null && wherePredicates.Any())
            {
                //query db for record first
                foreach (var wherePredicate in wherePredicates)
                {
                    // Each predicate adds another Where, so a row must match all of them; for
                    // example, [IsComplete == false, Action == "UPLOAD"] keeps only incomplete
                    // uploads.
                    order = order == null ? dbSet.Where(wherePredicate) : order.Where(wherePredicate);
                }
            }

            if (getDistinctRows)
            {
                // Distinct is applied before ordering, so the OrderBy below stays the last
                // operator and its order is kept in the result.
                order = order == null ? dbSet.Distinct() : order.Distinct();
            }

            if (orderByPredicate != null)
            {
                order = order == null ? dbSet.OrderBy(orderByPredicate) : order.OrderBy(orderByPredicate);
            }

            // The built query runs here, once, and its rows are copied into an array.
            return order.ToArray();
        }

        /// <summary>
        /// Get single or default by predicate
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public ActionQueue GetSingleOrDefaultByPredicate(Expression<Func<ActionQueue, bool>> predicate)
        {
            // SingleOrDefault returns null when nothing matches and throws when more than one
            // entry matches.
            return _backupContext.ActionQueue.Where(predicate).SingleOrDefault();
        }

        /// <summary>
        /// Checks if there is any item is present
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public bool ContainsAny(Expression<Func<ActionQueue, bool>> predicate)
        {
            // Returns true if at least one entry matches; no entries are handed back.
            return _backupContext.ActionQueue.Where(predicate).Any();
        }

        /// <summary>
        /// Get last item in the ActionQueue
        /// </summary>
        /// <returns></returns>
        public ActionQueue GetLastItemFromActionQueue()
        {
            // Only UPLOAD entries count, and the one with the highest ActionQueueId is taken as
            // the last; for ids 3, 7 and 5 the entry with id 7 is returned, and null when there
            // are no uploads.
            return _backupContext.ActionQueue
                .Where(a => a.Action == "UPLOAD")
                .OrderByDescending(o => o.ActionQueueId)
                .Take(1)
                .FirstOrDefault();
        }

        /// <summary>
        /// Remove action
        /// </summary>
        /// <param name="actionQueue"></param>
        public override void Remove(ActionQueue actionQueue)
        {
            // Deletes from the ActionQueue set; this fills in the abstract Remove of GenericDao.
            _backupContext.ActionQueue.Remove(actionQueue);
        }
        
    }
}
