using System.Collections.Generic;

namespace Amazon.Workdocs.Drive.Backup.QueueProcessors
{
    /// <summary>
    /// Merges the file events of the watched folders into the staging queue.
    /// </summary>
    interface IEventQueueProcessor
    {
        List<string> ProcessEventQueue();
    }
}
