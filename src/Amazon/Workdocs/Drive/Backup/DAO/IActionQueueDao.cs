/*
 * Data access contract for action queue rows, which hold an action type, old and new path and
 * name, and a file size. Rows can be queried by predicates and are removed through IGenericDao.
 */
using Amazon.Workdocs.Drive.Backup.DataModel;
using System;
using System.Linq.Expressions;

namespace Amazon.Workdocs.Drive.Backup.DAO
{
    interface IActionQueueDao : IGenericDao<ActionQueue>
    {
        void AddActionQueue(String actionType, String oldFilePath, String oldFileName, String filePath, String fileName, long fileSize);

        /// <summary>
        /// Takes several where predicates and a long ordering key; the flag asks for distinct rows
        /// only.
        /// </summary>
        ActionQueue[] GetActionQueuesByPredicates(Expression<Func<ActionQueue, bool>>[] wherePredicates,
           Expression<Func<ActionQueue, long>> orderByPredicate, bool getDistinctRows);

        ActionQueue GetSingleOrDefaultByPredicate(Expression<Func<ActionQueue, bool>> predicate);

        bool ContainsAny(Expression<Func<ActionQueue, bool>> predicate);

        ActionQueue GetLastItemFromActionQueue();
    }
}
