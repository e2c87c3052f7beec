/*
 * Contract for syncing a local path with remote storage, optionally including subdirectories.
 */
namespace Amazon.Workdocs.Drive.Backup.Sync
{
    interface ISyncManager
    {
        void LocalRemoteSync(string localPath, bool includeSubdirectories);
    }
}
