/*
 * Declares operations for saving logs and messages, attaching files, producing compressed logs by
 * file name, and deleting files.
 */
namespace AlbeRix.Logs
{
    public interface ILogArchiver
    {
        void SaveUpdateServiceLog();

        void SaveInstallationLog();

        void SaveMessage(string message);

        void AttachFile(string filePath);

        void DeleteAttachmentDirectory();

        string GetCompressedLogs(string filename);

        void TryDelete(string file);
    }
}
