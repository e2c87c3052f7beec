/*
 * Queue row holding an action name and file size, plus the shared path fields.
 */
using System;

namespace Amazon.Workdocs.Drive.Backup.DataModel
{
    public class ActionQueue : CommonQueue, IGenericQueueEntry
    {
        public int ActionQueueId { get; set; }

        public string Action { get; set; }

        public long FileSize { get; set; }
    }
}
