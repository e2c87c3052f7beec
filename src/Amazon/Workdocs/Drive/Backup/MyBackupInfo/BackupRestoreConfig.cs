/*
 * Settings read from XML: the default folders to back up, whether custom folders may be chosen,
 * and whether backup starts on.
 */
using System.Collections.Generic;

namespace Amazon.Workdocs.Drive.Backup.MyBackupInfo
{
    /// <summary>
    /// Backup restore configuration
    /// </summary>
    public class BackupRestoreConfig
    {
        public List<BackupFolder> DefaultBackupFolders { get; set; }
        public bool AllowCustomFolderSelection { get; set; }
        public bool DefaultBackupStateOn { get; set; }
    }
}
