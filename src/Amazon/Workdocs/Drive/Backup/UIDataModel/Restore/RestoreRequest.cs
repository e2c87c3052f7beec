/*
 * Carries one restore request: the folders offered for restore, an optional alternate restore
 * path, and a machine name.
 */
using System.Collections.Generic;

namespace Amazon.Workdocs.Drive.Backup.UIDataModel.Restore
{
    public class RestoreRequest
    {
        public List<UIBackupFolder> FoldersToRestoreList { get; set; }
        public string               RestorePath          { get; set; }

        public string               MachineName          { get; set; }
    }
}
