/*
 * Data access contract for backup status rows: listing, adding, updating, and removing through
 * IGenericDao.
 */
using Amazon.Workdocs.Drive.Backup.DataModel;

namespace Amazon.Workdocs.Drive.Backup.DAO
{
    interface IBackupStatusDao : IGenericDao<BackupStatus>
    {
        BackupStatus[] GetBackupStatuses();

        void AddBackupStatus(BackupStatus backupStatus);

        void UpdateBackupStatus(BackupStatus backupStatus);
    }
}
