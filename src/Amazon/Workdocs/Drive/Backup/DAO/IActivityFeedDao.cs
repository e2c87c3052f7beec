/*
 * Data access contract for activity feed messages: adding a message and reading entries in
 * descending order of a DateTime key.
 */
using Amazon.Workdocs.Drive.Backup.DataModel;
using System;
using System.Linq.Expressions;

namespace Amazon.Workdocs.Drive.Backup.DAO
{
    interface IActivityFeedDao : IGenericDao<ActivityFeed>
    {
        void AddToActivityFeed(string msg);
        ActivityFeed[] GetActivityFeedsByPredicate(Expression<Func<ActivityFeed, DateTime>> orderByDescendingPredicate, int count);
        /// <summary>
        /// Skips the given number of leading entries and returns the rest.
        /// </summary>
        ActivityFeed[] GetActivityFeedsByPredicateAndSkipCount(Expression<Func<ActivityFeed, DateTime>> orderByDescendingPredicate, int skipCount);
    }
}
