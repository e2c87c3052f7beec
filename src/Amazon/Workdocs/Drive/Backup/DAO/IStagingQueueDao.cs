/*
 * Data access contract for staging queue rows, which hold an action type and old and new path and
 * name but no size. It supports predicate queries, existence checks, and removal through
 * IGenericDao.
 */
using Amazon.Workdocs.Drive.Backup.DataModel;
using System;
using System.Linq.Expressions;

namespace Amazon.Workdocs.Drive.Backup.DAO
{
    interface IStagingQueueDao : IGenericDao<StagingQueue>
    {
        bool ContainsAny(Expression<Func<StagingQueue, bool>> predicate);

        StagingQueue[] GetStagingQueuesByPredicates(Expression<Func<StagingQueue, bool>>[] wherePredicates,
           Expression<Func<StagingQueue, long>> orderByPredicate, bool getDistinctRows);

        /// <summary>
        /// Returns the last row matching the predicate, or the default value when none matches.
        /// </summary>
        StagingQueue GetLastOrDefaultByPredicate(Expression<Func<StagingQueue, bool>> predicate);

        StagingQueue GetSingleOrDefaultByPredicate(Expression<Func<StagingQueue, bool>> predicate);

        void AddStagingQueue(String actionType, String oldFilePath, String oldFileName, String filePath, String fileName);
    }
}
