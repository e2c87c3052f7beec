/*
 * Contract for writing a support archive of logs to a path.
 */
namespace Amazon.Workdocs.Drive.Backup.Logs
{
    interface ILogsArchiver
    {
        void GenerateSupportArchive(string archivePath);
    }
}
