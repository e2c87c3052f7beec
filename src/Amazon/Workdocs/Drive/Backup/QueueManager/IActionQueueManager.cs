/*
 * Contract for reading the last action queue item and removing completed items.
 */
namespace Amazon.Workdocs.Drive.Backup.QueueManager
{
    interface IActionQueueManager
    {
        string GetLastItemFromActionQ();
        void RemoveCompletedItems();
    }
}
