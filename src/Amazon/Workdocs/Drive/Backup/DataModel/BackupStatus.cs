/*
 * Row holding the backup-enabled flag; the bool constructor sets it, and the empty constructor
 * leaves it false.
 */
namespace Amazon.Workdocs.Drive.Backup.DataModel
{
    public class BackupStatus
    {
        public int BackupStatusId { get; set; }
        public bool IsBackupEnabled { get; set; }

        public BackupStatus()
        {
        }

        public BackupStatus(bool isBackupEnabled)
        {
            IsBackupEnabled = isBackupEnabled;
        }
    }
}
