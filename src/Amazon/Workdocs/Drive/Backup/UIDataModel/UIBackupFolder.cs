/*
 * Holds the state of one backup or restore folder as the UI shows it. Instances are normally made
 * by UIBackupFolderBuilder, which keeps FolderType in step with IsSystemFolder and fills
 * RestorePath and RestorePathDisplayValue only for restore folders.
 */
using System;

namespace Amazon.Workdocs.Drive.Backup.UIDataModel
{
    public class UIBackupFolder
    {
        public string                   FolderPath             { get; set; }
        public string                   FolderName             { get; set; }
        public bool                     IsSystemFolder         { get; set; }
        public Environment.SpecialFolder SystemFolderType       { get; set; }
        public BackupFolderType         FolderType             { get; set; }
        public bool                     IsMarked               { get; set; }
        public bool                     IsExistingBackup       { get; set; }
        public string                   RestorePath            { get; set; }
        public string                   RestorePathDisplayValue{ get; set; }

        /// <summary>
        /// Lists every property in one bracketed line; null strings are concatenated as empty text.
        /// </summary>
        public override string ToString()
        {
            return "[FolderPath: " + FolderPath + ", FolderName: " + FolderName +
                    ", IsSystemFolder: " + IsSystemFolder.ToString() + 
                    ", SystemFolderType: " + SystemFolderType.ToString() +
                    ", FolderType: " + FolderType.ToString() + ", IsMarked: " + IsMarked.ToString() + 
                    ", IsExistingBackup: "+ IsExistingBackup.ToString() + ", RestorePath: " + RestorePath + 
                    ", RestorePathDisplayValue: " + RestorePathDisplayValue + "]";
        }
        /// <summary>
        /// System matches IsSystemFolder true and Custom matches false, as set by the builder.
        /// </summary>
        public  enum BackupFolderType { System, Custom };
    }
}
