/*
 * Collects diagnostic material into one logs folder and packs it into a zip. A user message, a
 * copy of the update service log, each installed version's MSI log and user-chosen attachments are
 * written under logsPath. GetCompressedLogs then zips that whole folder into the temp directory.
 * Because the zip is built from the folder as it stands, the save and attach methods must run
 * before compression for their files to be included. The service log and MSI log copies catch and
 * log their own failures, while SaveMessage, AttachFile, DeleteAttachmentDirectory and
 * GetCompressedLogs let exceptions reach the caller.
 */
using IxbeRex;
using log4net;
using System;
using System.IO;
using System.IO.Compression;
using WinClientCommon;

namespace AlbeRix.Logs
{
    class LogArchiver : ILogArchiver
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(LogArchiver));

        private static readonly string MESSAGE_FILENAME = "comments.txt";
        private static readonly string ATTACHMENT_FOLDERNAME = "attachments";
        /// <summary>
        /// Lies inside logsPath, so any attached files end up in the zip made from that folder.
        /// </summary>
        private readonly string ATTACHMENT_FOLDERPATH;

        private readonly string logsPath;

        public LogArchiver(string logsPath)
        {
            this.logsPath = logsPath;
            ATTACHMENT_FOLDERPATH = Path.Combine(logsPath, ATTACHMENT_FOLDERNAME);
        }

        /// <summary>
        /// Can throw exceptions.
        /// </summary>
        public string GetCompressedLogs(string filename)
        {
            // Path.GetTempPath ends with a separator, so plain concatenation works: for filename
            // "logs" the result is the temp folder plus "logs.zip". The zip sits outside logsPath,
            // so it never contains itself, and CreateFromDirectory throws if that zip file already
            // exists.
            var path = Path.GetTempPath() + filename + ".zip";
            ZipFile.CreateFromDirectory(logsPath, path);
            return path;
        }

        public void TryDelete(string file)
        {
            // Any exception from the delete is swallowed, so a failed cleanup never reaches the
            // caller.
            try
            {
                File.Delete(file);
            }
            catch {}
        }

        public void SaveMessage(String message)
        {
            var messagePath = Path.Combine(logsPath, MESSAGE_FILENAME);

            // This StreamWriter constructor replaces any earlier comments.txt rather than
            // appending to it.
            using (StreamWriter writer = new StreamWriter(messagePath))
            {
                writer.Write(message);
            }
        }

        public void SaveUpdateServiceLog()
        {
            LOG.Debug("Attempting to copy autoupdate service logs to logs folder.");
            var serviceLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                Constants.WORKDRIVE_ROOT_RELATIVE_PATH, "Service", "servicelog.txt");
            try
            {
                // Overwrite is allowed, so calling this again refreshes the copy instead of
                // failing, and any failure is only logged.
                File.Copy(serviceLogPath, Path.Combine(logsPath, "servicelog.txt"), true);
            }
            catch (Exception e)
            {
                LOG.Error($"Could not copy autoupdate service log from {serviceLogPath} to {logsPath}.", e);
            }
        }

        public void SaveInstallationLog()
        {
            LOG.Debug("Attempting to save MSI installation log(s) to logs folder.");
            var paths = getDownloadedVersions();
            // A null result means the install data folder was missing or unreadable, which the
            // helper has already logged.
            if (paths == null || paths.Length == 0)
            {
                LOG.Info("No MSI installation logs found.");
                return;
            }

            foreach (var logPath in paths)
            {
                copyLogsForUpload(logPath);
            }
        }

        private string[] getDownloadedVersions()
        {
            string[] directories = null;
            try
            {
                // GetDirectories returns full paths, one per subfolder, and copyLogsForUpload
                // splits each of them to get the folder name.
                directories = Directory.GetDirectories(WinClientConstants.INSTALL_DATA_PATH);
            }
            catch (DirectoryNotFoundException)
            {
                LOG.Info($"{WinClientConstants.INSTALL_DATA_PATH} does not exist.");
            }
            catch (Exception e)
            {
                LOG.Error($"Could not copy MSI installation logs from {WinClientConstants.INSTALL_DATA_PATH} to {logsPath}", e);
            }
            return directories;
        }

        private void copyLogsForUpload(string path)
        {
            // The last backslash separates the folder name, so "C:\data\1.2.3" yields "1.2.3",
            // which is recreated under logsPath to keep each version's log apart.
            int index = path.LastIndexOf('\\');
            if (index == -1)
            {
                LOG.Error($"Found path without path separator \"{path}\", will not continue trying this path.");
                return;
            }
            string folderName = path.Substring(index + 1);
            LOG.Debug($"Attempting to copy MSI installation logs for version: {folderName}"); 
            var logPath = Path.Combine(path, "msiexec.log");
            try
            {
                Directory.CreateDirectory(Path.Combine(logsPath, folderName));
                // No overwrite is allowed here, so if the same log was already copied on an
                // earlier run this throws, and the general catch logs it as an error.
                File.Copy(logPath, Path.Combine(logsPath, folderName, "msiexec.log"));
            }
            catch (FileNotFoundException fnfe)
            {
                LOG.Info($"Could not copy MSI log from {logPath} to {logsPath}. The file does not exist.", fnfe);
            }
            catch (Exception e)
            {
                LOG.Error($"Could not copy MSI log from {logPath} to {logsPath}.", e);
            }
        }

        public void AttachFile(string filePath)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string extension = Path.GetExtension(filePath);

            //Create directory with attachments if it doesn't already exist
            if(!Directory.Exists(ATTACHMENT_FOLDERPATH))
            {
                Directory.CreateDirectory(ATTACHMENT_FOLDERPATH);
            }

            string newPath = Path.Combine(ATTACHMENT_FOLDERPATH, fileName);
            //Keep renaming destination file until it doesn't overwrite
            string testPath = newPath + extension;
            // Appends a counter before the extension until the name is free: with report.txt
            // present the copy becomes report(1).txt, then report(2).txt, and so on.
            var iterations = 1;
            while (File.Exists(testPath))
            {
                testPath = newPath + "(" + iterations + ")" + extension;
                iterations++;
            }

            File.Copy(filePath, testPath, true);
        }

        public void DeleteAttachmentDirectory()
        {           
            // Removes the folder and everything in it, and does nothing when the folder is absent.
            if(Directory.Exists(ATTACHMENT_FOLDERPATH))
            {
                DirectoryInfo attachments = new DirectoryInfo(ATTACHMENT_FOLDERPATH);
                attachments.Delete(true);
            }
        }
    }
}
