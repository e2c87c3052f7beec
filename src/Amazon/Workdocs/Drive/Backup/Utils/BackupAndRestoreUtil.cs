/*
 * Works out where a backed-up folder is restored to and shortens long paths for display. The
 * restore path is the folder's own location unless an alternate root is given, in which case the
 * folder's path minus its drive root is placed beneath it. The builder and the restore validator
 * both go through PrepareRestorePath, so they agree on the target.
 */
using System;
using System.IO;
using Amazon.Workdocs.Drive.Backup.UIDataModel;

namespace Amazon.Workdocs.Drive.Backup.Utils
{
    public static class BackupAndRestoreUtil
    {
        private static readonly int MAX_PATH_DISPLAY_VALUE_LENGTH = 36;
        private static readonly string DOTS_APPENDER = "...";

        public static string PrepareRestorePath(UIBackupFolder uiBackupFolder,
                                                string alternateRestorePath)
        {
            if (string.IsNullOrWhiteSpace(alternateRestorePath))
            {
                return PrepareDefaultRestorePath(uiBackupFolder);
            }
            return PrepareAlternatePath(uiBackupFolder, alternateRestorePath);
        }

        public static string PreparePathDisplayValue(string path)
        {
            // Paths of 36 characters or fewer are shown unchanged.
            if (path.Length <= MAX_PATH_DISPLAY_VALUE_LENGTH)
            {
                return path;
            }

            string name = Path.GetFileName(path);

            // A long file or folder name keeps only its last 30 characters behind the first 3
            // characters of the path, giving 3 + 3 + 30 = 36 characters.
            if (name.Length > 30)
            {
                return string.Format("{0}{1}{2}",
                                     path.Substring(0, 3),
                                     DOTS_APPENDER,
                                     name.Substring(name.Length - 30));
            }

            // The leading part fills whatever the name and dots leave: for a 50-character path
            // ending in "report.docx" (11), pathLen = 36 - 3 - 11 = 22, so the result is 22
            // characters, "...", then the name, 36 in all.
            int pathLen = MAX_PATH_DISPLAY_VALUE_LENGTH - DOTS_APPENDER.Length - name.Length;

            return string.Format("{0}{1}{2}",
                                 path.Substring(0, pathLen),
                                 DOTS_APPENDER,
                                 name);
        }

        private static string PrepareDefaultRestorePath(UIBackupFolder uiBackupFolder)
        {
            if (!uiBackupFolder.IsSystemFolder)
            {
                return uiBackupFolder.FolderPath;
            }
            // System folders are resolved on the current machine, not taken from the stored
            // FolderPath.
            return Environment.GetFolderPath(uiBackupFolder.SystemFolderType);
        }

        private static string PrepareAlternatePath(UIBackupFolder uiBackupFolder,
                                                   string alternateRestorePath)
        {
            string path = uiBackupFolder.FolderPath;
            // Drops the drive root: FolderPath "C:\Users\Docs" has root "C:\" (3 characters),
            // leaving "Users\Docs", which under "D:\Restore" becomes "D:\Restore\Users\Docs".
            string dirPath = path.Substring(Path.GetPathRoot(path).Length);
            return Path.Combine(alternateRestorePath, dirPath);
        }
    }
}
