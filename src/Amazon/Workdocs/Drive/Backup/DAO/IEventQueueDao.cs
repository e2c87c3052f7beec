/*
 * Data access contract for event queue rows, each holding a change type with old and new path and
 * name. Rows are filtered by several predicates and ordered by a DateTime key.
 */
using Amazon.Workdocs.Drive.Backup.DataModel;
using System;
using System.Linq.Expressions;

namespace Amazon.Workdocs.Drive.Backup.DAO
{
    interface IEventQueueDao : IGenericDao<EventQueue>
    {
        void AddEventQueue(String changeType, String oldFilePath, String oldFileName, String filePath, String fileName);

        EventQueue[] GetEventQueuesByPredicates(Expression<Func<EventQueue, bool>>[] wherePredicates,
           Expression<Func<EventQueue, DateTime>> orderByPredicate);

        EventQueue GetSingleOrDefaultByPredicate(Expression<Func<EventQueue, bool>> predicate);

        bool ContainsAny(Expression<Func<EventQueue, bool>> predicate);
    }
}
