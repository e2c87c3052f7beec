/*
 * Holds one folder entry: its path, shortened display name, system-folder details, whether it is
 * selected and already backed up, and, for restore, the computed target path with its shortened
 * form. When UIBackupFolderBuilder creates an entry, FolderType is derived from IsSystemFolder.
 * ToString lists every property inside brackets.
 */
using System;

namespace SolleDex.UIDataModel
{
    public class UIBackupFolder
    {
        public string FolderPath { get; set; }
        public string FolderName { get; set; }
        public bool IsSystemFolder { get; set; }
        public Environment.SpecialFolder SystemFolderType { get; set; }
        public BackupFolderType FolderType { get; set; }
        public bool IsMarked { get; set; }
        public bool IsExistingBackup { get; set; }
        public string RestorePath { get; set; }
        public string RestorePathDisplayValue { get; set; }

        public enum BackupFolderType
        {
            System,
            Custom
        };

        public override string ToString()
        {
            return "[FolderPath: " + FolderPath + ", FolderName: " + FolderName + ", IsSystemFolder: " + IsSystemFolder +
                   ", SystemFolderType: " + SystemFolderType + ", FolderType: " + FolderType + ", IsMarked: " +
                   IsMarked + ", IsExistingBackup: " + IsExistingBackup + ", RestorePath: " + RestorePath +
                   ", RestorePathDisplayValue: " + RestorePathDisplayValue +  "]";
        }
    }
}
