using Amazon.Workdocs.Drive.Backup.DataModel;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Amazon.Workdocs.Drive.Backup.DAO
{
    internal class ActivityFeedDao : GenericDao<ActivityFeed>, IActivityFeedDao
    {
        private readonly BackupContext _backupContext;

        public ActivityFeedDao(BackupContext backupContext) : base(backupContext)
        {
            _backupContext = backupContext;
        }

        /// <summary>
        /// Add to Activity Feed
        /// </summary>
        /// <param name="msg"></param>
        public void AddToActivityFeed(string msg)
        {
            // No save happens here; the entry is only added to the set, with a local-time
            // timestamp.
            _backupContext.ActivityFeed.Add(new ActivityFeed
            {
                Timestamp = DateTime.Now,
                Message = msg,
            });
        }

        /// <summary>
        /// Get activity feeds
        /// </summary>
        /// <param name="orderByDescendingPredicate"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public ActivityFeed[] GetActivityFeedsByPredicate(Expression<Func<ActivityFeed, DateTime>> orderByDescendingPredicate, int count)
        {
            // Newest first by the given key, then the first count entries; a count of zero or less
            // gives an empty array.
            return _backupContext.ActivityFeed.OrderByDescending(orderByDescendingPredicate).Take(count).ToArray();
        }

        /// <summary>
        /// Get activity feeds based on skip count
        /// </summary>
        /// <param name="orderByDescendingPredicate"></param>
        /// <param name="skipCount"></param>
        /// <returns></returns>
        public ActivityFeed[] GetActivityFeedsByPredicateAndSkipCount(Expression<Func<ActivityFeed, DateTime>> orderByDescendingPredicate, int skipCount)
        {
            // Returns everything after the skipCount newest entries, so 150 rows with skipCount
            // 100 gives the 50 oldest.
            return _backupContext.ActivityFeed.OrderByDescending(orderByDescendingPredicate).Skip(skipCount).ToArray();
        }

        /// <summary>
        /// Remove activity feed
        /// </summary>
        /// <param name="activityFeed"></param>
        public override void Remove(ActivityFeed activityFeed)
        {
            _backupContext.ActivityFeed.Remove(activityFeed);
        }
    }
}
