using System.Collections.Generic;
using Amazon.Workdocs.Drive.Backup.DAO;
using Amazon.Workdocs.Drive.Backup.DataModel;

namespace Amazon.Workdocs.Drive.Backup.QueueManager
{
    /// <summary>
    /// Implementation of IFeedActivity
    /// </summary>
    public class ActivityFeedManager : IActivityFeedManager
    {
        private readonly IActivityFeedDao _activityFeedDao;

        public ActivityFeedManager(BackupContext backupContext)
        {
            _activityFeedDao = new ActivityFeedDao(backupContext);
        }

        /// <summary>
        /// Method for getting the 5 latest feeds stored in ActivityFeeds
        /// </summary>
        /// <returns>List of five latest ActivityFeeds as timestamp and message</returns>
        public List<string> Last5ActivityFeedItems()
        {
            // At most 5 feeds, ordered by Timestamp; fewer when the table holds fewer. Each is
            // rendered as "<timestamp> <message>".
            var latestFeeds = _activityFeedDao.GetActivityFeedsByPredicate(e => e.Timestamp, 5);
            var feedItems = new List<string>();
            foreach (var feed in latestFeeds)
            {
                feedItems.Add($"{feed.Timestamp} {feed.Message}");
            }
            return feedItems;
        }

        /// <summary>
        /// Sets the ActivityFeeds db table with new entry
        /// </summary>
        /// <param name="activity"></param>
        public void AddActivityFeed(string activity)
        {
            _activityFeedDao.AddToActivityFeed(activity);
        }

        /// <summary>
        /// Clears old ActivityFeeds
        /// </summary>
        public void ClearOldActivityFeed()
        {
            // This uses the same Timestamp key and count of 5 as Last5ActivityFeedItems. Change
            // both together, so that the items shown and the items kept stay the same set.
            foreach (var item in _activityFeedDao.GetActivityFeedsByPredicateAndSkipCount(e => e.Timestamp, 5))
            {
                _activityFeedDao.Remove(item);
            }
        }
    }
}
