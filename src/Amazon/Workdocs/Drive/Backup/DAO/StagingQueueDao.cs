/*
 * Manages staging-queue entries in the shared BackupContext. It adds incomplete entries, checks
 * for matches, fetches one match or the latest match, lists entries through composed filters, and
 * removes entries. All queries read the StagingQueue set directly, and no method here saves the
 * context. GetStagingQueuesByPredicates builds its query step by step and refuses to run if no
 * step was applied.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Amazon.Workdocs.Drive.Backup.DataModel;

namespace Amazon.Workdocs.Drive.Backup.DAO
{
    internal class StagingQueueDao : GenericDao<StagingQueue>, IStagingQueueDao
    {
        private readonly BackupContext _backupContext;
     
        public StagingQueueDao(BackupContext backupContext) : base(backupContext)
        {
            _backupContext = backupContext;
        }

        /// <summary>
        /// Check records
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public bool ContainsAny(Expression<Func<StagingQueue, bool>> predicate)
        {
            return _backupContext.StagingQueue.Where(predicate).Any();
        }

        /// <summary>
        /// Get staging queues based on predicate
        /// </summary>
        /// <param name="wherePredicates"></param>
        /// <param name="orderByPredicate"></param>
        /// <param name="getDistinctRows"></param>
        /// <returns></returns>
        public StagingQueue[] GetStagingQueuesByPredicates(Expression<Func<StagingQueue, bool>>[] wherePredicates, Expression<Func<StagingQueue, long>> orderByPredicate,
            bool getDistinctRows)
        {
            var dbSet = _backupContext.StagingQueue;
            IQueryable<StagingQueue> order = null;
            if (wherePredicates != null && wherePredicates.Any())
            {
                //query db for record first
                foreach (var wherePredicate in wherePredicates)
                {
                    // Chaining Where calls combines the predicates with AND, so a row must satisfy
                    // every predicate in the array.
                    order = order == null ? dbSet.Where(wherePredicate) : order.Where(wherePredicate);
                }
            }

            if (getDistinctRows)
            {
                // Distinct comes before the OrderBy below, so the ordering is the last operator
                // and is kept in the result.
                order = order == null ? dbSet.Distinct() : order.Distinct();
            }

            if (orderByPredicate != null)
            {
                order = order == null ? dbSet.OrderBy(orderByPredicate) : order.OrderBy(orderByPredicate);
            }
            // With no predicates, getDistinctRows false and orderByPredicate null, no query was
            // built, so the call throws InvalidOperationException instead of reading the whole
            // set.
            if (order == null)
            {
                throw new InvalidOperationException();
            }
            return order.ToArray();
        }

        /// <summary>
        /// Remove staging Queue
        /// </summary>
        /// <param name="stagingQueue"></param>
        public override void Remove(StagingQueue stagingQueue)
        {
            _backupContext.StagingQueue.Remove(stagingQueue);
        }

        public StagingQueue GetLastOrDefaultByPredicate(Expression<Func<StagingQueue, bool>> predicate)
        {
            // Sorting by StagingQueueId ascending and taking the last gives the match with the
            // highest id; for matches with ids 2, 9 and 4 it returns id 9, and null when none
            // match.
            return _backupContext.StagingQueue.Where(predicate).OrderBy(q => q.StagingQueueId).LastOrDefault();
        }
        public StagingQueue GetSingleOrDefaultByPredicate(Expression<Func<StagingQueue, bool>> predicate)
        {
            // Returns null when nothing matches and throws when more than one entry matches.
            return _backupContext.StagingQueue.Where(predicate).SingleOrDefault();
        }

        /// <summary>
        /// Add Staging Queue
        /// </summary>
        /// <param name="actionType"></param>
        /// <param name="oldFilePath"></param>
        /// <param name="oldFileName"></param>
        /// <param name="filePath"></param>
        /// <param name="fileName"></param>
        public void AddStagingQueue(string actionType, string oldFilePath, string oldFileName, string filePath, string fileName)
        {
            // New entries start with IsComplete false; unlike action queue entries, no file size
            // is stored.
            _backupContext.StagingQueue.Add(new StagingQueue()
            {
                Action = actionType,
                OldFilePath = oldFilePath,
                OldFileName = oldFileName,
                FilePath = filePath,
                FileName = fileName,
                IsComplete = false
            });
        }
    }
}
