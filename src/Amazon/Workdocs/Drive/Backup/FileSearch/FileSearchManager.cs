using System.Collections.Generic;
using System.IO;
using Amazon.Workdocs.Drive.Backup.Config;

namespace Amazon.Workdocs.Drive.Backup.FileSearch
{
    class FileSearchManager : IFileSearchManager
    {
        /// <summary>
        /// Search of For a given file in the backup folder of this machine.
        ///  A collection of full file paths will be returned if any matching files are found
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<string> SearchRemoteByFileName(string search)
        {
            var searchResult = new List<string>();
            // Only BackupRoot\<MachineName> is searched, so backups from other machines under the
            // same root never match. A missing directory throws DirectoryNotFoundException rather
            // than returning an empty list.
            DirectoryInfo remoteDirectory =
                new DirectoryInfo(Path.Combine(ConfigHolder.GetConfig().BackupRoot, System.Environment.MachineName));
            // `search` is used as a file-name wildcard pattern and is matched at every depth.
            foreach (FileInfo f in remoteDirectory.EnumerateFiles(search, SearchOption.AllDirectories))
            {
                searchResult.Add(f.FullName);
            }
            return searchResult;
        }
    }
}
