/*
 * Contract for restoring a remote path to a local path for a machine name; the result reports
 * success.
 */
namespace Amazon.Workdocs.Drive.Backup.Restore
{
    public interface IRestoreManager
    {
        bool Restore(string remotePath, string restorePath, string machineName);
    }
}
