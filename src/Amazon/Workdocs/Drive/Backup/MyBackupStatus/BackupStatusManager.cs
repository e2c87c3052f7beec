/*
 * Reads and sets the backup on/off flag, which is stored as BackupStatus rows through a
 * BackupStatusDao that this class creates over the given context. Only the first row returned is
 * read or changed. When there are no rows, the status reads as enabled, and the first Enable or
 * Disable call adds a row.
 */
using Amazon.Workdocs.Drive.Backup.DAO;
using Amazon.Workdocs.Drive.Backup.DataModel;
using System.Linq;

namespace Amazon.Workdocs.Drive.Backup.MyBackupStatus
{
    public class BackupStatusManager : IBackupStatusManager
    {
        private readonly IBackupStatusDao _backupStatusDao;

        public BackupStatusManager(BackupContext backupContext)
        {
            _backupStatusDao = new BackupStatusDao(backupContext);
        }

        public bool GetBackupStatus()
        {
            var backupStatuses = _backupStatusDao.GetBackupStatuses();
            if (backupStatuses == null || !backupStatuses.Any())
            {
                // No stored status means backup counts as enabled.
                return true;
            }

            return backupStatuses[0].IsBackupEnabled;
        }

        public void EnableBackup()
        {
            AddOrUpdateBackupStatus(true);
        }
        public void DisableBackup()
        {
            AddOrUpdateBackupStatus(false);
        }

        private void AddOrUpdateBackupStatus(bool isBackupEnabled)
        {
            var backupStatuses = _backupStatusDao.GetBackupStatuses();
            // When a row exists, the first one is updated rather than a new one added, so repeated
            // calls do not create more rows.
            if (backupStatuses != null && backupStatuses.Any())
            {
                UpdateBackupStatus(backupStatuses, isBackupEnabled);
            }
            else
            {
                AddBackupStatus(isBackupEnabled);
            }
        }

        private void UpdateBackupStatus(BackupStatus[] backupStatuses, bool isBackupEnabled)
        {
            var backupStatus = backupStatuses[0];
            backupStatus.IsBackupEnabled = isBackupEnabled;
            _backupStatusDao.UpdateBackupStatus(backupStatus);
        }

        private void AddBackupStatus(bool isBackupEnabled)
        {
            var backupStatus = new BackupStatus(isBackupEnabled);
            _backupStatusDao.AddBackupStatus(backupStatus);
        }
    }
}
