/*
 * Checks folders newly added to the backup list, returning a list of messages, or null when
 * nothing is wrong. Only entries with IsExistingBackup false are checked. The three checks run in
 * order: duplicates within the request, overlap with tracked folders, then drive roots. The first
 * check that finds any problem returns its messages alone, so later checks are not run. New paths
 * are lower-cased before comparing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SolleDex.UIDataModel;

namespace SolleDex.Util
{
    static class BackupDirectoriesValidator
    {
        public static List<String> ValidateNewWatchedDirectoriesList(List<UIBackupFolder> watchedDirectoriesList,
            ISet<String> watchedDirectoriesinDbSet)
        {
            // Entries marked as existing backups skip every check below.
            var newWatchedDirectoriesList = watchedDirectoriesList.FindAll(watchedDirectory => !watchedDirectory.IsExistingBackup);
            List<String> errorsList;
            // Each helper returns true when it found an error, the opposite of
            // RestoreDirectoriesValidator's convention.
            if (ValidateDuplicates(newWatchedDirectoriesList, out errorsList))
            {
                return errorsList;
            }
            if (ValidateConflictsWithExistingDirectoriesInDb(newWatchedDirectoriesList, watchedDirectoriesinDbSet, out errorsList))
            {
                return errorsList;
            }
            if (ValidateRootDirectories(newWatchedDirectoriesList, out errorsList))
            {
                return errorsList;
            }
            return null;
        }

        private static bool ValidateRootDirectories(List<UIBackupFolder> newWatchedDirectoriesList, out List<String> errorsList)
        {
            var isError = false;
            errorsList = new List<string>();
            foreach (var uiBackupFolder in newWatchedDirectoriesList)
            {
                var fullName = uiBackupFolder.FolderPath;
                // The lower-cased path gets the ROOT_RELATIVE_PATH suffix unless it already ends
                // with it, and only then is resolved by DirectoryInfo.
                var temp = fullName.ToLower();
                if(!temp.EndsWith(IxbeRex.Constants.ROOT_RELATIVE_PATH))
                {
                    temp += IxbeRex.Constants.ROOT_RELATIVE_PATH;
                }
                var dir = new DirectoryInfo(temp);
                // A resolved full name equal to its root's full name means the folder is a drive
                // root such as c:\, so it is reported.
                if (dir.FullName == dir.Root.FullName){
                    errorsList.Add(string.Format(IxbeRex.Assets.StringResources.Backup_Root_Path_Error, fullName));
                    isError = true;
                }
            }

            return isError;
        }

        private static bool ValidateConflictsWithExistingDirectoriesInDb(List<UIBackupFolder> newWatchedDirectoriesList, ISet<String> watchedDirectoriesinDbSet, out List<String> errorsList)
        {
            var isError = false;
            errorsList = new List<string>();
            foreach (var uiBackupFolder in newWatchedDirectoriesList)
            {
                var folderPath = uiBackupFolder.FolderPath.ToLower();
                // An exact match also passes the first test in the loop below, because equal paths
                // count as the same-or-sub case. Such a folder therefore yields two messages.
                if (watchedDirectoriesinDbSet.Contains(folderPath))
                {
                    errorsList.Add(string.Format(IxbeRex.Assets.StringResources.Backup_Directory_Already_Backedup, uiBackupFolder.FolderPath));
                    isError = true;
                }

                foreach (var folderPathInDb in watchedDirectoriesinDbSet)
                {
                    // The new folder equals or lies inside a tracked folder. The break stops at
                    // the first conflicting tracked folder, so each new folder gets at most one
                    // overlap message.
                    if (IsSameOrSubPath(folderPath, folderPathInDb.ToLower()))
                    {
                        errorsList.Add(string.Format(IxbeRex.Assets.StringResources.Backup_Parent_Directory_Error_Message, uiBackupFolder.FolderPath, folderPathInDb));
                        isError = true;
                        break;
                    }
                    // A tracked folder lies inside the new folder.
                    if (IsSameOrSubPath(folderPathInDb.ToLower(), folderPath))
                    {
                        errorsList.Add(string.Format(IxbeRex.Assets.StringResources.Backup_Subdirectory_Error_Message, uiBackupFolder.FolderPath, folderPathInDb));
                        isError = true;
                        break;
                    }
                }
            }
            return isError;
        }

        private static bool IsSameOrSubPath(string path, string parentPath)
        {
            // Example: c:\data\sub under c:\data is true, since the next character is a separator.
            // c:\database against c:\data is false, since the next character is b and the parent
            // does not end in a separator. A parent such as c:\ already ends in a separator, so
            // any path starting with it counts.
            if (!path.StartsWith(parentPath)) return false;
            if (path.Length == parentPath.Length) return true;
            var next = path[parentPath.Length];
            var last = parentPath.Length > 0 ? parentPath[parentPath.Length - 1] : '\0';
            return next == Path.DirectorySeparatorChar || next == Path.AltDirectorySeparatorChar
                || last == Path.DirectorySeparatorChar || last == Path.AltDirectorySeparatorChar;
        }

        private static bool ValidateDuplicates(List<UIBackupFolder> newWatchedDirectoriesList, out List<string> errorsList)
        {
            var isDuplicateEntryError = false;
            errorsList = new List<string>();
            ISet<String> uiFolderPathSet = new HashSet<string>();
            foreach (var uiBackupFolderFolder in newWatchedDirectoriesList)
            {
                var folderPath = uiBackupFolderFolder.FolderPath.ToLower();
                // Example: C:\A followed by c:\a produces one message naming c:\a. A third copy
                // would add another message.
                if (uiFolderPathSet.Contains(folderPath))
                {
                    errorsList.Add(string.Format(IxbeRex.Assets.StringResources.Duplicate_Folder_For_Backup_Error, uiBackupFolderFolder.FolderPath));
                    isDuplicateEntryError = true;
                }
                uiFolderPathSet.Add(folderPath);
            }
            return isDuplicateEntryError;
        }
    }
}
