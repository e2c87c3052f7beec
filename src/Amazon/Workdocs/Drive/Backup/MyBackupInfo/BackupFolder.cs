/*
 * Holds one backup folder's name and path, and, for system folders, which special folder supplies
 * that path.
 */
using System;

namespace Amazon.Workdocs.Drive.Backup.MyBackupInfo
{
    /// <summary>
    /// Backup Folder details
    /// </summary>
    public class BackupFolder
    {
        public string FolderName { get; set; }
        public string FolderPath { get; set; }
        public bool IsSystemFolder { get; set; }
        public Environment.SpecialFolder SystemFolderType { get; set; }
    }
}
