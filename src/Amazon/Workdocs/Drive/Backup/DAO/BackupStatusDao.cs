/*
 * Wraps the BackupStatus set of the shared BackupContext: it reads every row into an array and
 * stages adds, updates and removals on the context. None of these methods saves changes itself, so
 * stored rows change only when the context is saved.
 */
using System.Linq;
using Amazon.Workdocs.Drive.Backup.DataModel;
using Microsoft.EntityFrameworkCore;

namespace Amazon.Workdocs.Drive.Backup.DAO
{
    internal class BackupStatusDao : GenericDao<BackupStatus>, IBackupStatusDao
    {
        private readonly BackupContext _backupContext;

        public BackupStatusDao(BackupContext backupContext) : base(backupContext)
        {
            _backupContext = backupContext;
        }

        /// <summary>
        /// Overrides the generic removal so the entity is removed straight from the BackupStatus
        /// set of the same context.
        /// </summary>
        public override void Remove(BackupStatus backupStatus)
        {
            _backupContext.BackupStatus.Remove(backupStatus);
        }

        public BackupStatus[] GetBackupStatuses()
        {
            // ToArray runs the query at once and returns a snapshot of all rows; an empty table
            // gives an empty array, not null.
            return _backupContext.BackupStatus.ToArray();
        }

        public void AddBackupStatus(BackupStatus backupStatus)
        {
            _backupContext.BackupStatus.Add(backupStatus);
        }

        public void UpdateBackupStatus(BackupStatus backupStatus)
        {
            _backupContext.BackupStatus.Update(backupStatus);
        }

    }
}
