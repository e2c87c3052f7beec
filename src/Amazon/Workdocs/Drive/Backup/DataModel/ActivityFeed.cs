/*
 * Row of the ActivityFeed table: generated id, timestamp and message text.
 */
using System;

namespace Amazon.Workdocs.Drive.Backup.DataModel
{
    public class ActivityFeed
    {
        public int ActivityFeedId { get; set; }
        
        public DateTime Timestamp { get; set; }

        public string Message { get; set; }
    }
}
