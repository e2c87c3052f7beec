/*
 * Computes restore target paths and shortens paths for display. A restore goes under the alternate
 * root when one is given. Otherwise a folder restores to its own path, or, for a system folder, to
 * wherever that special folder is on this machine.
 */
using System;
using System.IO;
using SolleDex.UIDataModel;

namespace SolleDex.Util
{
    static class BackupAndRestoreUtil
    {
        private readonly static int MAX_PATH_DISPLAY_VALUE_LENGTH = 36;
        private readonly static string DOTS_APPENDER = "...";

        public static String PrepareRestorePath(UIBackupFolder uiBackupFolder, string alternateRestorePath)
        {
            if (String.IsNullOrWhiteSpace(alternateRestorePath))
            {
                return PrepareDefaultRestorePath(uiBackupFolder);
            }
            return PrepareAlternatePath(uiBackupFolder, alternateRestorePath);
        }

        public static String PreparePathDisplayValue(String path)
        {
            // Paths of up to 36 characters are returned unchanged.
            if (path.Length <= MAX_PATH_DISPLAY_VALUE_LENGTH)
            {
                return path;
            }
            var lastFolder = Path.GetFileName(path);
            if (lastFolder.Length > 30)
            {
                // When the last folder is longer than 30 characters, the result keeps the first 3
                // characters of the path, then the dots, then the last 30 characters of the folder
                // name: 36 characters in total.
                return string.Format("{0}{1}{2}",path.Substring(0, 3), DOTS_APPENDER, lastFolder.Substring(lastFolder.Length - 30));
            }
            // Example: a 50-character path ending in Documents gives 36 - 3 - 9 = 24, so the
            // result is the first 24 characters, then the dots, then Documents, which is 36
            // characters.
            var lastFolderIndex = MAX_PATH_DISPLAY_VALUE_LENGTH - DOTS_APPENDER.Length - lastFolder.Length;
            return string.Format("{0}{1}{2}",path.Substring(0, lastFolderIndex), DOTS_APPENDER, lastFolder);
        }

        private static String PrepareDefaultRestorePath(UIBackupFolder uiBackupFolder)
        {
            if (!uiBackupFolder.IsSystemFolder)
            {
                return uiBackupFolder.FolderPath;
            }
            // Resolved through Environment.GetFolderPath, so the target follows this machine's
            // location for that special folder.
            return Environment.GetFolderPath(uiBackupFolder.SystemFolderType);
        }

        private static String PrepareAlternatePath(UIBackupFolder uiBackupFolder, String alternateRestorePath)
        {
            var existingPath = uiBackupFolder.FolderPath;
            // Example: C:\Data\Pics with D:\Restore gives D:\Restore\Data\Pics. The root is
            // stripped because Path.Combine discards the first path when the second is rooted.
            var pathMinusDrive = existingPath.Substring(Path.GetPathRoot(existingPath).Length);
            var newRestorePath = Path.Combine(alternateRestorePath, pathMinusDrive);
            return newRestorePath;
        }
    }
}
