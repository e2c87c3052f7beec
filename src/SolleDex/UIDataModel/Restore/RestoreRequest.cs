/*
 * Groups the folders to restore with a target path (blank means each folder's default location)
 * and a machine name.
 */
using System.Collections.Generic;

namespace SolleDex.UIDataModel.Restore
{
    public class RestoreRequest
    {
        public List<UIBackupFolder> FoldersToRestoreList{get;set;}
        public string RestorePath { get; set; }
        public string MachineName { get; set; }
    }
}
