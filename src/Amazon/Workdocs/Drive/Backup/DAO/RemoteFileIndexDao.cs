/*
 * Adds and removes remote file index entries in the shared BackupContext's RemoteFileIndex set. It
 * offers no queries, and neither method saves the context.
 */
using Amazon.Workdocs.Drive.Backup.DataModel;
using System.Linq.Expressions;

namespace Amazon.Workdocs.Drive.Backup.DAO
{
    internal class RemoteFileIndexDao : GenericDao<RemoteFileIndex>, IRemoteFileIndexDao
    {
        private readonly BackupContext _backupContext;
        public RemoteFileIndexDao(BackupContext backupContext) : base(backupContext)
        {
            _backupContext = backupContext;
        }

        /// <summary>
        /// Add Remote File index
        /// </summary>
        /// <param name="remoteFileIndex"></param>
        public void AddRemoteFileIndex(RemoteFileIndex remoteFileIndex)
        {
            // The caller builds the full RemoteFileIndex object, and it is added as given, with no
            // check for duplicates or null.
            _backupContext.RemoteFileIndex.Add(remoteFileIndex);
        }
        
        /// <summary>
        /// Remove remote file index
        /// </summary>
        /// <param name="remoteFileIndex"></param>
        public override void Remove(RemoteFileIndex remoteFileIndex)
        {
            _backupContext.RemoteFileIndex.Remove(remoteFileIndex);
        }
    }
}
