/*
 * Builds the staging tree under ClientLogPath/staging that upload orchestrators fill and compress.
 * CreateStagingDirectory makes a randomly named subfolder whose name the other calls take; the
 * Save methods copy files matched by path patterns into it, AttachFile adds caller files under an
 * attachments subfolder, CompressLogsToTempFolder zips the subfolder, and DeleteStagingDirectory
 * removes the whole staging root. Copy failures are logged per file rather than thrown, and the
 * pattern-based saves return the set of source paths actually copied so callers can tell whether
 * anything was found and delete those sources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using RenvaLia.Util;
using IxbeRex.Util;
using log4net;
using Directories = RenvaLia.Util.Directories;
using System.Linq;

namespace RenvaLia.Logs
{
    /// <summary>
    /// Implements archiving capabilities.
    /// </summary>
    public class LogArchiver : ILogArchiver
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(LogArchiver));

        /// <summary>
        /// Also used by BaseLogsUploadOrchestrator to find the incidence logs it moves into the
        /// sent folder after upload.
        /// </summary>
        public static readonly String INCIDENCE_LOG_UPLOAD_PATTERN = "incidence_log_*.gz";
        private static readonly String MESSAGE_FILENAME = "comments.txt";
        private static readonly String ATTACHMENT_FOLDERNAME = "attachments";

        internal static readonly String STAGING_FOLDERNAME = "staging";

        private readonly LogArchivePaths logArchivePaths;
        private readonly string stagingRootDir;

        public LogArchiver(LogArchivePaths clientArchivePaths)
        {
            this.logArchivePaths = clientArchivePaths;
            // Computed once from ClientLogPath, whose setter is private; the other LogArchivePaths
            // properties are read at each call, so later changes to them take effect.
            this.stagingRootDir = Path.Combine(logArchivePaths.ClientLogPath, STAGING_FOLDERNAME);
        }

        #region LogArchivePaths public accessors

        public void CompressLogsToTempFolder(String stagingName, String destinationZipFilePath)
        {
            // The zip holds the staging folder's contents; CreateFromDirectory throws if
            // destinationZipFilePath already exists.
            ZipFile.CreateFromDirectory(GetStagingDir(stagingName), destinationZipFilePath);
        }

        #endregion

        #region SaveLog methods

        public void SaveMessage(String stagingName, String message)
        {
            // The staging folder must already exist. comments.txt is written even for an empty
            // message, so a staged folder holds at least this file.
            using (StreamWriter sw = new StreamWriter(Path.Combine(GetStagingDir(stagingName), MESSAGE_FILENAME)))
            {
                sw.Write(message);
            }
        }

        public void SaveClientLog(String stagingName)
        {
            String destinationPath = this.GetStagingDir(stagingName);
            // Both folders copy into the same flat destination with overwrite, so a file name
            // present in both ends up as the sent copy, since that copy runs second.
            saveLogs("Client", Path.Combine(this.logArchivePaths.ClientLogPath, "*"), destinationPath);
            saveLogs("ClientSentLogs", Path.Combine(this.logArchivePaths.SentLogPath, "*"), destinationPath);
        }

        public void SaveUpdateServiceLog(String stagingName)
        {
            String destinationPath = this.GetStagingDir(stagingName);
            saveLogs("AutoUpdateService", logArchivePaths.AutoUpdaterServiceLogPathPattern, destinationPath);
        }

        public bool SaveCrashLog(String stagingName, out ISet<String> copiedCrashFilePaths)
        {
            // A null or empty pattern returns false with an empty set, so the out set is never
            // null.
            if (String.IsNullOrEmpty(logArchivePaths.CrashesLogPathPattern))
            {
                LOG.Debug("Skipping crash folder since no path was provided.");
                copiedCrashFilePaths = new HashSet<String>();
                return false;
            }

            String destinationPath = this.GetStagingDir(stagingName);
            copiedCrashFilePaths = saveLogs("Crash", logArchivePaths.CrashesLogPathPattern, destinationPath);
            // True only when at least one crash file was copied; no matches or only failed copies
            // give false.
            return copiedCrashFilePaths.Count > 0;
        }

        private ISet<String> saveLogs(string logType, string sourceFilePattern, string destinationFolderPath)
        {
            LOG.Debug("Attempting to copy logs for " + logType + " to folder " + destinationFolderPath + ".");

            // first check if logs are available
            Optional<String[]> logFilePaths = Functions.RunSafely(() => Files.GetFileNamesFromPathPattern(sourceFilePattern), false);

            // When RunSafely yields no value, or the pattern matches nothing, the result is an
            // empty set and nothing is copied.
            if (!logFilePaths.HasValue || logFilePaths.Value.Length == 0)
            {
                LOG.Warn("No logs for " + logType + " found.");
                return new HashSet<String>();
            }

            return copyFilesToFolder(logFilePaths.Value, destinationFolderPath);
        }

        private ISet<String> copyFilesToFolder(string[] sourceFilePaths, string destinationFolderPath)
        {
            // Holds source paths, not destination paths, and only those whose copy succeeded;
            // callers count or delete by these.
            ISet<String> copiedFilePaths = new HashSet<String>();
            foreach (string sourceFilePath in sourceFilePaths)
            {
                // The destination is created for each file before copying; files keep only their
                // name, so same-named sources from different folders overwrite each other.
                string targetLogPath = Path.Combine(Directories.Create(destinationFolderPath, false), Path.GetFileName(sourceFilePath));
                try
                {
                    File.Copy(sourceFilePath, targetLogPath, true);
                    copiedFilePaths.Add(sourceFilePath);
                }
                catch (Exception e)
                {
                    // A failed copy is logged and skipped, so the remaining files are still
                    // copied.
                    LOG.Error(String.Format("Could not copy log files from {0} to {1}.", sourceFilePath, targetLogPath), e);
                }
            }

            return copiedFilePaths;
        }

        public void SaveInstallationLog(String stagingName)
        {
            // An unset InstallDataPath skips installation logs without an error.
            if (String.IsNullOrEmpty(logArchivePaths.InstallDataPath))
            {
                LOG.Debug("Skipping installation folder since no path was provided.");
                return;
            }

            LOG.Debug("Attempting to save installation log(s) to staging folder.");

            // Null here means listing the directories failed; null and empty are both treated as
            // nothing to copy.
            string[] installationFolders = getDownloadedVersions();
            if (installationFolders == null || installationFolders.Length == 0)
            {
                LOG.Info("No installation logs found.");
                return;
            }

            foreach (string versionPath in installationFolders)
            {
                CopyInstallationLogsForUpload(stagingName, versionPath);
            }
        }

        /// <summary>
        /// Fetches the directories in the InstallData path directory. Should return the paths of the versions downloaded.
        /// </summary>
        private string[] getDownloadedVersions()
        {
            string[] directories = null;
            try
            {
                // Each subdirectory is taken as one downloaded version.
                directories = Directory.GetDirectories(logArchivePaths.InstallDataPath);
            }
            catch (DirectoryNotFoundException)
            {
                // A missing folder is logged at Info and any other error at Error; both leave the
                // result null.
                LOG.Info(string.Format("{0} does not exist.", logArchivePaths.InstallDataPath));
            }
            catch (Exception e)
            {
                LOG.Error(String.Format("Could not get downloaded version subfolders in {0}.", logArchivePaths.InstallDataPath), e);
            }

            return directories;
        }

        /// <summary>
        /// Copies installation logs for each version to the staging folder.
        /// </summary>
        private void CopyInstallationLogsForUpload(String stagingName, string path)
        {
            String destinationPath = this.GetStagingDir(stagingName);
            // Only backslash counts as a separator. Example: C:\Install\1.2.3 gives version 1.2.3,
            // and the installer log is copied to 1.2.3\InstallerLogFileName inside the staging
            // folder; a path without a backslash is skipped.
            int pathSeparatorIndex = path.LastIndexOf('\\');
            if (pathSeparatorIndex == -1)
            {
                LOG.Error($"Found path without path separator \"{path}\", will not continue trying this path.");
                return;
            }

            // version name based on last part of path
            string versionName = path.Substring(pathSeparatorIndex + 1);

            LOG.Debug($"Attempting to copy installation logs for version: {versionName}");
            String originalInstallerLogPath = Path.Combine(path, logArchivePaths.InstallerLogFileName);

            try
            {
                // CreateDirectory returns the existing folder when it is already there, so a
                // repeated version name does not fail.
                DirectoryInfo installerUploadFolder = Directory.CreateDirectory(Path.Combine(destinationPath, versionName));
                File.Copy(
                    originalInstallerLogPath,
                    Path.Combine(installerUploadFolder.FullName, logArchivePaths.InstallerLogFileName),
                    true);
            }
            catch (FileNotFoundException fileNotFoundException)
            {
                // A version folder without the installer log is logged at Info rather than Error.
                LOG.Info($"Could not copy installation log from {originalInstallerLogPath} to {logArchivePaths.ClientLogPath}. The file does not exist.", fileNotFoundException);
            }
            catch (Exception e)
            {
                LOG.Error($"Could not copy installation log from {originalInstallerLogPath} to {logArchivePaths.ClientLogPath}.", e);
            }
        }

        /// <summary>
        /// Copies a users' attached file (if any) to the staging directory.
        /// </summary>
        public void AttachFile(string stagingName, String filePath)
        {
            // A missing file is logged and skipped rather than thrown.
            if (!File.Exists(filePath))
            {
                LOG.Info($"Log file doesn't exists: path='{filePath}'");
                return;
            }

            String attachmentDirPath = this.GetAttachmentDir(stagingName);
            String fileName = Path.GetFileNameWithoutExtension(filePath);
            String fileExtension = Path.GetExtension(filePath);

            if (!Directory.Exists(attachmentDirPath))
            {
                Directory.CreateDirectory(attachmentDirPath);
            }

            String stagingFilePath = Path.Combine(attachmentDirPath, fileName);
            String uploadFilePath = stagingFilePath + fileExtension;

            // Avoid override with same name
            int index = 1;
            // Appends an increasing counter until the name is free: if report.txt exists the copy
            // becomes report(1).txt, then report(2).txt.
            while (File.Exists(uploadFilePath))
            {
                uploadFilePath = stagingFilePath + "(" + index + ")" + fileExtension;
                index++;
            }

            // Overwrite is set, but the loop above has already picked an unused name.
            File.Copy(filePath, uploadFilePath, true);
        }

        #endregion

        /// <summary>
        /// Create a unique name for the staging directory and create it.
        /// </summary>
        public String CreateStagingDirectory()
        {
            // GetRandomFileName only builds a name; the directory is created on the next line, and
            // this name is what the other methods take as stagingName.
            String stagingName = Path.GetRandomFileName();
            Directory.CreateDirectory(this.GetStagingDir(stagingName));
            return stagingName;
        }

        /// <summary>
        /// Copies incidence logs to staging folder
        /// </summary>
        /// <returns>true if there are incidence logs copied to staging folder</returns>
        public bool SaveIncidenceLogs(string stagingName)
        {
            String destinationPath = this.GetStagingDir(stagingName);
            String incidenceLogPath = Path.Combine(logArchivePaths.ClientLogPath, INCIDENCE_LOG_UPLOAD_PATTERN);
            // Only logs in ClientLogPath decide the result; those in SentLogPath are copied too
            // but cannot make this return true on their own.
            bool saved = saveLogs("NewIncidenceLogs", incidenceLogPath, destinationPath).Count > 0;

            String sentlogsPath = Path.Combine(logArchivePaths.SentLogPath, INCIDENCE_LOG_UPLOAD_PATTERN);
            // Copies into the same folder after the new logs, so a sent log with the same name as
            // a new one replaces it.
            saveLogs("NewIncidenceLogs", sentlogsPath, destinationPath);

            return saved;
        }

        /// <summary>
        /// Deletes the staging directory. If does not exist - this fails silently.
        /// </summary>
        public void DeleteStagingDirectory()
        {
            // Removes the whole staging root, including folders from other CreateStagingDirectory
            // calls, not only one staging name.
            Directories.DeleteIfPresentIgnoreFailures(this.stagingRootDir, TimeSpan.FromSeconds(5), 500);
        }

        internal String GetStagingDir(string stagingName)
        {
            return Path.Combine(this.stagingRootDir, stagingName);
        }

        private String GetAttachmentDir(string stagingName)
        {
            // Attachments sit in their own subfolder, so the duplicate-name check in AttachFile
            // only compares against other attachments.
            return Path.Combine(this.stagingRootDir, stagingName, ATTACHMENT_FOLDERNAME);
        }
    }
}
