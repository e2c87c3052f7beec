/*
 * Contract for building an index of the backup root location.
 */
namespace Amazon.Workdocs.Drive.Backup.Index
{
    interface IIndexManager
    {
        void IndexBackupRoot();
    }
}
