using System.IO;
using System;
using Amazon.Workdocs.Drive.Backup.Config;
using log4net;

namespace Amazon.Workdocs.Drive.Backup.Restore
{
    using System.IO.Compression;
    using Utils;
    using Directory = System.IO.Directory;

    public class RestoreManager : IRestoreManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RestoreManager));
        public bool Restore(string remotePath, string restorePath, string machineName)
        {
            //Get the remote full path. If the remote path does not contain the backup root prepend the backup root
            string restoreFullPath = remotePath.StartsWith(ConfigHolder.GetConfig().BackupRoot) ? remotePath : Path.Combine(ConfigHolder.GetConfig().BackupRoot, machineName, remotePath.Replace(":", string.Empty));

            //Is this a folder or file?
            if ( Directory.Exists(restoreFullPath) && !File.Exists(restoreFullPath) )
            {
                RestoreEntireFolder(remotePath, restorePath, machineName, true);
            }
            else
            {
                return RestoreSingleFile(remotePath, restorePath, machineName, true);
            }
            return true;
        }

        /// <summary>
        /// This function/method copies a file from a remote (SAN/iSCSI) source directory to a local destination directory
        /// </summary>
        /// <param name="remotePath">Remote Path</param>
        /// <param name="restorePath">Local Destination</param>
        /// <param name="machineName">Machine Name</param>
        private bool RestoreSingleFile(string remotePath, string restorePath, string machineName, bool overWrite)
        {
            //Get the remote full path. If the remote path does not contain the backup root prepend the backup root
            string restoreFileFullPath = remotePath.StartsWith(ConfigHolder.GetConfig().BackupRoot) ? remotePath : Path.Combine(ConfigHolder.GetConfig().BackupRoot, machineName, remotePath.Replace(":", string.Empty));
            Log.Debug(string.Format("sourceFile: {0}", restoreFileFullPath));

            var destFile = (restorePath == null || restorePath.Trim().Length == 0) ? remotePath : restorePath;
            Log.Debug(string.Format("destFile: {0}", destFile));

            //create the local folder (if it does not already exist) otherwise the file copy will fail
            FileInfo fileInfo = new FileInfo(destFile);
            string directory = fileInfo.Directory.ToString();

            //only restore if it exists
            if (File.Exists(restoreFileFullPath))
            {
                try
                {
                    if (File.Exists(destFile) && overWrite == false)
                    {
                        //Create an append to the filename
                        destFile = AppendCreateDateToFile(destFile);
                    }

                    //create the local folder (if it does not already exist) otherwise the file copy will fail
                    if (!Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    //converted to copy as Move beaks xml based backup
                    File.Copy(restoreFileFullPath, destFile, true);
                }
                catch (DirectoryNotFoundException)
                {
                    Log.Error(string.Format("Remote Directory {0} not reachable.", ConfigHolder.GetConfig().BackupRoot));
                    return false;
                }
                catch (PathTooLongException ex)
                {
                    Log.Error(string.Format("Source Path Length: {0}, Destination Path Length: {1}", restoreFileFullPath.Length, destFile.Length));
                    Log.Error(ex.Message);
                    return false;
                }
                catch(IOException ioe)
                {
                    Log.Error(string.Format("RESTORE ERROR: {0}", ioe.Message));
                    return false;
                }
            }
            else
            {
                Log.Error(string.Format("RESTORE ERROR: {0} is not valid input", remotePath));

                throw new Exception(string.Format("ERROR: {0} is not a valid path.", remotePath));
            }
            return true;
        }

        /// <summary>
        /// This function/method copies a folder from a remote (SAN/iSCSI) source directory to a local destination directory
        /// </summary>
        /// <param name="remotePath">Remote Path</param>
        /// <param name="restorePath">Local Destination</param>
        /// <param name="machineName">Machine Name</param>
        /// <param name="overWrite">True to overwrite files</param>
        private void RestoreEntireFolder(string remotePath, string restorePath, string machineName, bool overWrite)
        {
            //Get the remote full path. If the remote path does not contain the backup root prepend the backup root
            string restoreFileFullPath = remotePath.StartsWith(ConfigHolder.GetConfig().BackupRoot) ? remotePath : Path.Combine(ConfigHolder.GetConfig().BackupRoot, machineName, remotePath.Replace(":", string.Empty));

            var destFile = (restorePath == null || restorePath.Trim().Length == 0) ? remotePath : restorePath;

            //Before restoring delete everything in the restore path.
            if (overWrite)
            {
                DeleteDirectoryContent(restorePath);
            }

            DirectoryInfo source = new DirectoryInfo(restoreFileFullPath);

            System.Collections.Generic.IEnumerable<FileInfo> files = source.EnumerateFiles("*.*", SearchOption.AllDirectories);
            bool allRestored = true;
            foreach (var file in files)
            {
                string toRestore = file.FullName.Remove(0,restoreFileFullPath.EndsWith(Path.DirectorySeparatorChar.ToString())?restoreFileFullPath.Length:restoreFileFullPath.Length+1);
                string destinationPath = Path.Combine(destFile, toRestore);
                if (!RestoreSingleFile(file.FullName, destinationPath, machineName, overWrite))
                {
                    allRestored = false;
                }
            }
            if (!allRestored)
            {
                throw new IOException(string.Format("ERROR: one or more files under {0} could not be restored.", remotePath));
            }
        }

        private void DeleteDirectoryContent(string restorePath)
        {
            if (!Directory.Exists(restorePath))
            {
                return;
            }

            DirectoryInfo dir = new DirectoryInfo(restorePath);
            foreach (var file in dir.GetFiles())
            {
                file.Delete();
            }
            foreach (var folder in dir.GetDirectories())
            {
                folder.Delete(true);
            }
        }
        private string AppendCreateDateToFile(string path)
        {
            FileInfo fileInfo = new FileInfo(path);
            string directory = fileInfo.Directory.ToString();
            string name = fileInfo.Name.Remove(fileInfo.Name.Length - fileInfo.Extension.Length);
            string createDate = fileInfo.CreationTime.ToString("yyyyMMdd");
            string extension = fileInfo.Extension;

            return Path.Combine(directory, string.Format("{0}-{1}{2}", name, createDate, extension));
        }
    }
}
