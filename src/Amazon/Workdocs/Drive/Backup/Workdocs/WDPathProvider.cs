/*
 * Maps local file paths into the mounted drive's backup area, which is grouped in one folder per
 * machine name, and gives the location of each machine's backup info file.
 */
using System;
using System.IO;
using Amazon.Workdocs.Drive.Backup.RootPath;
using IxbeRex;
using log4net;

namespace Amazon.Workdocs.Drive.Backup.Workdocs
{
    public class WDPathProvider
	{

        private static readonly ILog Log = LogManager.GetLogger(typeof(WDPathProvider));
        private readonly string mountPoint;
        private readonly string backupRoot;
        private readonly string machineName;
        private readonly IRootPathChanger rootPathChanger;

        /// <summary>
        /// The default backup root is "My Documents" then the My Backup folder under the mount
        /// point plus the root marker, with the current machine's name.
        /// </summary>
        public WDPathProvider(string mountPoint, IRootPathChanger rootPathChanger) : this(mountPoint, Path.Combine(mountPoint + Constants.ROOT_RELATIVE_PATH, "My Documents", BackupLibConstants.WD_MY_BACKUP_FOLDER_NAME), Environment.MachineName, rootPathChanger)
        {
            
        }

        internal WDPathProvider(string mountPoint, string backupRoot,string machineName, IRootPathChanger rootPathChanger)
        {
            this.mountPoint = mountPoint;
            this.backupRoot = backupRoot;
            this.machineName = machineName;
            this.rootPathChanger = rootPathChanger;
        }

        /// <summary>
        /// The root changer rewrites the local path first. Then a leading root marker is stripped,
        /// so the rest is joined below backupRoot and the machine folder rather than replacing them
        /// in Path.Combine.
        /// </summary>
        public string GenerateBackupPath(string filePath)
        {
            var backupFilePath = rootPathChanger.ChangeRootPath(filePath);
            var relativePathWithoutRoot = RemoveRootRelativePath(backupFilePath);
            return Path.Combine(backupRoot, machineName, relativePathWithoutRoot);
        }

        public string GetBackupInfoPath()
        {
            return Path.Combine(backupRoot,machineName, BackupLibConstants.BACKUP_INFO_FILENAME);
        } 

        public string GetBackupInfoPathByMachineName(string machineName)
        {
            return Path.Combine(backupRoot,machineName, BackupLibConstants.BACKUP_INFO_FILENAME);
        } 

        private string RemoveRootRelativePath(string fullpath)
        {
            // Only one leading marker is removed; any other path is returned unchanged.
            if (!fullpath.StartsWith(Constants.ROOT_RELATIVE_PATH))
                return fullpath;

            return fullpath.Substring(Constants.ROOT_RELATIVE_PATH.Length);
        }
    }
}
