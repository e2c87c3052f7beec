/*
 * Walks every file under the configured backup root and adds one remote index record per file.
 * Each record holds a machine-name segment from the path, a local path rebuilt from the folder
 * layout below the root, the file name, a file-type description read from the Windows registry,
 * and the file's last write time as the backup time. Files whose path below the root is too short
 * to rebuild a local path are skipped.
 */
using System;
using System.IO;
using Amazon.Workdocs.Drive.Backup.Config;
using Amazon.Workdocs.Drive.Backup.DAO;
using Amazon.Workdocs.Drive.Backup.DataModel;
using log4net;
using Microsoft.Win32;

namespace Amazon.Workdocs.Drive.Backup.Index
{
    /// <summary>
    ///     Class to manage indexing of the Remote FileInfo
    /// </summary>
    internal class IndexManager : IIndexManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(IndexManager));
        private readonly IRemoteFileIndexDao _remoteFileIndexDao;

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="backupContext"></param>
        public IndexManager(BackupContext backupContext)
        {
            _remoteFileIndexDao = new RemoteFileIndexDao(backupContext);
        }

        /// <summary>
        ///     Index the files on the Backup Root
        /// </summary>
        public void IndexBackupRoot()
        {
            var dirInfo = new DirectoryInfo(ConfigHolder.GetConfig().BackupRoot);
            var enumeration = dirInfo.EnumerateFiles("*", SearchOption.AllDirectories);
            foreach (var file in enumeration)
            {
                var tokens = file.FullName.Split(Path.DirectorySeparatorChar);
                // Counted from the start of the full path, not from the root, so which folder this
                // picks depends on how deep the backup root is: with root D:\Backup and file
                // D:\Backup\A\B\C\D.txt it is B.
                var machineName = tokens[3];

                var remotePath = file.FullName;
                var localPath = ConvertRemoteFileToLocal(file.FullName);
                // A null local path means the file sits too shallow below the root to map, so no
                // record is written for it.
                if (localPath == null)
                {
                    continue;
                }
                var fileName = file.Name;
                var fileType = GetDescription(file.Extension);
                var backupTime = file.LastWriteTime;

                _remoteFileIndexDao.AddRemoteFileIndex(new RemoteFileIndex
                {
                    MachineName = machineName,
                    RemotePath = remotePath,
                    LocalPath = localPath,
                    FileName = fileName,
                    FileType = fileType,
                    BackupTime = backupTime
                });
            }
        }

        /// <summary>
        ///     Convert the File Info Remote path to Local Path
        /// </summary>
        /// <param name="remotePath"></param>
        private string ConvertRemoteFileToLocal(string remotePath)
        {
            // Replace removes every occurrence of the root text, matching letter case. If
            // BackupRoot ends in a separator, the leading empty token disappears and each index
            // below shifts by one.
            var tokens = remotePath
                .Replace(ConfigHolder.GetConfig().BackupRoot, string.Empty)
                .Split(Path.DirectorySeparatorChar);

            // Example: remainder \A\B\C\D.txt splits into five tokens ("", A, B, C, D.txt); with
            // fewer than four there is no segment after the drive one.
            if (tokens.Length < 4)
            {
                return null;
            }

            var driveLetter = tokens[2];
            // With the example tokens this starts as B:\ and the loop appends C and D.txt, giving
            // B:\C\D.txt.
            var localPath = $"{driveLetter}:{Path.DirectorySeparatorChar}";

            for (var i = 3; i < tokens.Length; i++)
            {
                localPath = Path.Combine(localPath, tokens[i]);
            }

            Log.Debug($"Input Path: {remotePath}");
            Log.Debug($"Converted Path: {localPath}");

            return localPath;
        }

        /// <summary>
        ///     Get the file type
        /// </summary>
        /// <param name="ext">File lExtension</param>
        private static string GetDescription(string ext)
        {
            // Strips the leading dot but leaves a bare "." unchanged.
            if (ext.StartsWith(".") && ext.Length > 1)
            {
                ext = ext.Substring(1);
            }

            // Description from registry key of type
            // For example 'txtfile'
            var fileDescription = ReadDefaultValue(ext + "file");
            // A non-empty default value of the "<ext>file" key wins; otherwise the .ext key's
            // OpenWithProgids list is tried.
            if (!string.IsNullOrEmpty(fileDescription))
            {
                return fileDescription;
            }

            using (var extKey = Registry.ClassesRoot.OpenSubKey("." + ext, false))
            {
                if (extKey == null)
                {
                    return "";
                }

                using (var openWithList = extKey.OpenSubKey("OpenWithProgids"))
                {
                    if (openWithList == null)
                    {
                        return "";
                    }

                    // The value names under OpenWithProgids are program identifiers; the first one
                    // whose own key has a non-empty default value gives the description, and an
                    // empty string means none was found.
                    var subKeys = openWithList.GetValueNames();
                    if (subKeys == null || subKeys.Length == 0)
                    {
                        return "";
                    }

                    foreach (var subKey in subKeys)
                    {
                        fileDescription = ReadDefaultValue(subKey);
                        if (!string.IsNullOrEmpty(fileDescription))
                        {
                            return fileDescription;
                        }
                    }
                }
            }

            return "";
        }

        /// <summary>
        ///     Read the registry key value
        /// </summary>
        /// <param name="regKey">Registry key</param>
        private static string ReadDefaultValue(string regKey)
        {
            using (var key = Registry.ClassesRoot.OpenSubKey(regKey, false))
            {
                if (key != null)
                {
                    // An empty value name reads the key's default value; a value that is not a
                    // string yields null.
                    return key.GetValue("") as string;
                }
            }

            return null;
        }
    }
}
