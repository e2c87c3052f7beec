/*
 * Staging queue row: an action string plus the shared path fields.
 */
namespace Amazon.Workdocs.Drive.Backup.DataModel
{
    public class StagingQueue : CommonQueue, IGenericQueueEntry
    {
        public int StagingQueueId { get; set; }

        public string Action { get; set; }
    }
}
