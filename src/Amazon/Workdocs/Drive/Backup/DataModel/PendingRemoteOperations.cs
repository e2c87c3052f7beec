/*
 * Row for a file-system operation on a file, with previous and present paths and a hard-link id.
 * Only PendingRemoteOperationsId is database-generated.
 */
namespace Amazon.Workdocs.Drive.Backup.DataModel
{
    public class PendingRemoteOperations
    {
        public long PendingRemoteOperationsId { get; set; }
        public long PendingRemoteOperationsManualId { get; set; }
        public long FileId { get; set; }
        public BackupFsOperation FsOperation { get; set; }
        public string PreviousPath { get; set; }
        public string PresentPath { get; set; }
        public string HardLinkId { get; set; }
    }
}
