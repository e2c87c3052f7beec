/*
 * Data access contract for adding and removing remote file index rows.
 */
using Amazon.Workdocs.Drive.Backup.DataModel;

namespace Amazon.Workdocs.Drive.Backup.DAO
{
    interface IRemoteFileIndexDao : IGenericDao<RemoteFileIndex>
    {
        void AddRemoteFileIndex(RemoteFileIndex remoteFileIndex);
    }
}
