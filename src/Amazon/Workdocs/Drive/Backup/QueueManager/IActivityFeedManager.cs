/*
 * Contract for the activity feed: the latest five items, appending an entry, and clearing old
 * entries.
 */
using System.Collections.Generic;

namespace Amazon.Workdocs.Drive.Backup.QueueManager
{
    public interface IActivityFeedManager
    {
        List<string> Last5ActivityFeedItems();

        void AddActivityFeed(string activity);

        void ClearOldActivityFeed(); 
    }
}
