/*
 * Queued file-change event with its change type and a timestamp that BackupContext indexes.
 */
using System;

namespace Amazon.Workdocs.Drive.Backup.DataModel
{
    public class EventQueue : CommonQueue
    {
        public int EventQueueId { get; set; }

        public DateTime TimeStamp { get; set; }

        public string ChangeType { get; set; }
    }
}
