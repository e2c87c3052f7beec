using Amazon.Workdocs.Drive.Backup.DataModel;
using log4net;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Amazon.Workdocs.Drive.Backup.DAO
{

    internal class EventQueueDao : GenericDao<EventQueue>, IEventQueueDao
    {
        private readonly BackupContext _backupContext;
        private static readonly ILog Log = LogManager.GetLogger(typeof(EventQueueDao));

        public EventQueueDao(BackupContext backupContext) : base(backupContext)
        {
            _backupContext = backupContext;
        }


        /// <summary>
        /// Add event to event queue
        /// </summary>
        /// <param name="changeType"></param>
        /// <param name="oldFilePath"></param>
        /// <param name="oldFileName"></param>
        /// <param name="filePath"></param>
        /// <param name="fileName"></param>
        public void AddEventQueue(string changeType, string oldFilePath, string oldFileName, string filePath, string fileName)
        {
            // Every path and name argument goes to the debug log as given.
            Log.Debug(string.Format("EventQ: {0}, {1}, {2}, {3}, {4}", changeType, oldFilePath, oldFileName, filePath, fileName));
            // New events always start with IsComplete false and a local-time stamp; nothing is
            // saved here.
            _backupContext.EventQueue.Add(new EventQueue()
            {
                TimeStamp = DateTime.Now,
                ChangeType = changeType,
                OldFilePath = oldFilePath,
                OldFileName = oldFileName,
                FilePath = filePath,
                FileName = fileName,
                IsComplete = false
            });
            Log.Debug("EventQ updated");
        }

        /// <summary>
        /// Get event queues by predicates
        /// </summary>
        /// <param name="wherePredicates"></param>
        /// <param name="orderByPredicate"></param>
        /// <returns></returns>
        public EventQueue[] GetEventQueuesByPredicates(Expression<Func<EventQueue, bool>>[] wherePredicates, Expression<Func<EventQueue, DateTime>> orderByPredicate)
        {

            // The query is only built here; it runs once, at ToArray.
            var dbSet = _backupContext.EventQueue;
            IQueryable<EventQueue> order = null;
            // Each predicate narrows the previous query, so all of them must match. A null or
            // empty array adds no filter.
            if (wherePredicates != null && wherePredicates.Any())
            {
                //query db for record first
                foreach (var wherePredicate in wherePredicates)
                {
                    order = order == null ? dbSet.Where(wherePredicate) : order.Where(wherePredicate);
                }
            }

            if (orderByPredicate != null)
            {
                // Ordering goes on after all filters, so it sorts only the matching rows.
                order = order == null ? dbSet.OrderBy(orderByPredicate) : order.OrderBy(orderByPredicate);
            }
            // With no filters and no ordering, this throws instead of returning the whole set.
            if (order == null)
            {
                throw new InvalidOperationException();
            }
            return order.ToArray();
        }

        /// <summary>
        /// Get single or default by predicate
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public EventQueue GetSingleOrDefaultByPredicate(Expression<Func<EventQueue, bool>> predicate)
        {
            // SingleOrDefault gives null when nothing matches and throws when more than one row
            // matches, so the predicate must pick out at most one event.
            return _backupContext.EventQueue.Where(predicate).SingleOrDefault();
        }

        /// <summary>
        /// Checks if there is any item is present
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public bool ContainsAny(Expression<Func<EventQueue, bool>> predicate)
        {
            // Any lets the query stop at the first match instead of loading rows.
            return _backupContext.EventQueue.Where(predicate).Any();
        }

        /// <summary>
        /// Remove event from event queue
        /// </summary>
        /// <param name="eventQueue"></param>
        public override void Remove(EventQueue eventQueue)
        {
            _backupContext.EventQueue.Remove(eventQueue);
        }

    }
}
