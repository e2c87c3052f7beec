/*
 * Fluent builder for UIBackupFolder. Each With method stores one value and returns the same
 * builder so calls chain, and Build copies the stored values into a new folder. Unset fields keep
 * their defaults: null strings, false flags and the default SpecialFolder value. The restore
 * target and its display form are filled in only when WithIsRestoreFolder(true) was called;
 * BackupAndRestoreUtil computes them from the folder and the alternate path.
 */
using System;
using SolleDex.Util;
using IxbeRex;

namespace SolleDex.UIDataModel
{
    public class UIBackupFolderBuilder
    {
        private string _folderPath;
        private string _folderName;
        private bool _isSystemFolder;
        private Environment.SpecialFolder _systemFolderType;
        private bool _isMarkedForBackup;
        private bool _isExistingBackup;
        private bool _isRestoreFolder;
        private string _alternatePath;

        public UIBackupFolderBuilder WithFolderPath(string folderPath)
        {
            _folderPath = folderPath;
            return this;
        }

        public UIBackupFolderBuilder WithFolderName(string folderName)
        {
            _folderName = folderName;
            return this;
        }

        public UIBackupFolderBuilder WithIsSystemFolder(Boolean isSystemFolder)
        {
            _isSystemFolder = isSystemFolder;
            return this;
        }

        public UIBackupFolderBuilder WithSystemFolderType(Environment.SpecialFolder systemFolderType)
        {
            _systemFolderType = systemFolderType;
            return this;
        }

        public UIBackupFolderBuilder WithIsMarked(Boolean isMarkedForBackup)
        {
            _isMarkedForBackup = isMarkedForBackup;
            return this;
        }

        public UIBackupFolderBuilder WithIsExistingBackup(Boolean isExistingBackup)
        {
            _isExistingBackup = isExistingBackup;
            return this;
        }

        public UIBackupFolderBuilder WithIsRestoreFolder(Boolean isRestoreFolder)
        {
            _isRestoreFolder = isRestoreFolder;
            return this;
        }

        /// <summary>
        /// Read by Build only when the restore flag is set. A blank or whitespace value selects the
        /// default restore location.
        /// </summary>
        public UIBackupFolderBuilder WithAlternatePath(String alternatePath)
        {
            _alternatePath = alternatePath;
            return this;
        }

        /// <summary>
        /// Returns a fresh builder on each call, so values from one chain never carry into the
        /// next.
        /// </summary>
        public static UIBackupFolderBuilder GetInstance()
        {
            return new UIBackupFolderBuilder();
        }

        public UIBackupFolder Build()
        {
            var uiBackupFolder = new UIBackupFolder()
            {
                FolderPath = _folderPath,
                IsMarked = _isMarkedForBackup,
                FolderName = _folderName,
                FolderType = _isSystemFolder ? UIBackupFolder.BackupFolderType.System : UIBackupFolder.BackupFolderType.Custom,
                IsSystemFolder = _isSystemFolder,
                SystemFolderType = _systemFolderType,
                IsExistingBackup = _isExistingBackup
            };

            if (_isRestoreFolder)
            {
                // The display value is computed from the target path, not from the folder's own
                // path.
                var restorePath = BackupAndRestoreUtil.PrepareRestorePath(uiBackupFolder, _alternatePath);
                var restorePathDisplayValue = BackupAndRestoreUtil.PreparePathDisplayValue(restorePath);
                uiBackupFolder.RestorePath = restorePath;
                uiBackupFolder.RestorePathDisplayValue = restorePathDisplayValue;
            }
            return uiBackupFolder;
        }
    }
}
