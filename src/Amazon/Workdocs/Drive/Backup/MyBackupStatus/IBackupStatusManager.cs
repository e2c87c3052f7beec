/*
 * Contract for reading, enabling and disabling the backup status flag.
 */
namespace Amazon.Workdocs.Drive.Backup.MyBackupStatus
{
    public interface IBackupStatusManager
    {
        bool GetBackupStatus();

        void EnableBackup();

        void DisableBackup();
    }
}
