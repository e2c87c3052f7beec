using System.Collections.Generic;

namespace RenvaLia.Logs
{
    /// <summary>
    /// Uploads an archive of logs.
    /// </summary>
    public interface ILogUploader
    {
        void Upload(string logsPath, string workdocsFileNamePrefix = "");
    }

    /// <summary>
    /// Collects logs into a staging folder and compresses them.
    /// </summary>
    public interface ILogArchiver
    {
        string CreateStagingDirectory();
        void SaveMessage(string stagingName, string message);
        void SaveClientLog(string stagingName);
        void SaveUpdateServiceLog(string stagingName);
        bool SaveCrashLog(string stagingName, out ISet<string> copiedCrashFilePaths);
        void SaveInstallationLog(string stagingName);
        bool SaveIncidenceLogs(string stagingName);
        void AttachFile(string stagingName, string filePath);
        void CompressLogsToTempFolder(string stagingName, string destinationZipFilePath);
        void DeleteStagingDirectory();
    }
}
