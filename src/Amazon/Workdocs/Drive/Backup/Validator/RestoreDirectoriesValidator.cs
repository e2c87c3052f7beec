/*
 * Checks a restore request before it runs and returns error messages for the UI. The first stage
 * requires at least one marked folder; only if that passes does the second stage check that the
 * drive root of each marked custom folder's restore target exists. A valid request yields null
 * rather than an empty list, and a request that fails gets only the errors of the first stage that
 * failed.
 */
namespace Amazon.Workdocs.Drive.Backup.Validator
{
    using Amazon.Workdocs.Drive.Backup.Utils;
    using Amazon.Workdocs.Drive.Backup.UIDataModel;
    using Amazon.Workdocs.Drive.Backup.UIDataModel.Restore;
    using IxbeRex.Assets;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO;

    public static class RestoreDirectoriesValidator
    {
        /// <summary>
        ///  This method validates restore form irrespective of where it is being
        ///  invoked from
        /// </summary>
        public static List<string> ValidateRestoreRequest(RestoreRequest restoreRequest)
        {
            List<string> allErrorsList;

            if (!ValidateFoldersToRestoreList(restoreRequest.FoldersToRestoreList,
                                              out allErrorsList))
            {
                // Returning here also keeps a null folder list away from ValidateFolderPaths,
                // which would throw on it.
                return allErrorsList;
            }

            if (!ValidateFolderPaths(restoreRequest,
                                     out allErrorsList))
            {
                return allErrorsList;
            }

            // Null, not an empty list, means the request passed every check.
            return null;
        }

        private static bool ValidateFoldersToRestoreList(List<UIBackupFolder> foldersToRestoreList,
                                                         out List<string> errorsList)
        {
            errorsList = new List<string>();

            // A null list and an empty list give the same message as a list with nothing marked.
            if (foldersToRestoreList == null || !foldersToRestoreList.Any()) 
            {
                errorsList.Add(StringResources.No_Folders_Marked_To_Restore_Message);
                return false;
            }

            var markedForRestoreFolders = foldersToRestoreList.Where(folderToRestore => folderToRestore.IsMarked)
                                                              .ToList();

            if (!markedForRestoreFolders.Any())
            {
                errorsList.Add(StringResources.No_Folders_Marked_To_Restore_Message);
                return false;
            }

            return true;
        }

        private static bool ValidateFolderPaths(RestoreRequest restoreRequest,
                                                out List<string> errorsList)
        {
            errorsList = new List<string>();
            bool isValid = true;

            var markedForRestoreFolders = restoreRequest.FoldersToRestoreList.Where(folderToRestore => folderToRestore.IsMarked)
                                                                             .ToList();

            foreach (var folder in markedForRestoreFolders)
            {
                // System folders are skipped because they restore to locations resolved by
                // Environment.GetFolderPath, not to a typed path.
                if (folder.IsSystemFolder)
                {
                    continue;
                }

                // Only the root of the target is checked: with RestorePath "E:\Restore" the
                // folder's target is under "E:\Restore", so "E:\" must exist; subfolders are not
                // checked.
                string restorePath = Path.GetPathRoot
                                     (
                                         BackupAndRestoreUtil.PrepareRestorePath(folder,
                                                                                 restoreRequest.RestorePath)
                                     );

                bool pathExists = Directory.Exists(restorePath);

                if (!pathExists)
                {
                    errorsList.Add(string.Format(StringResources.Backup_No_Restore_Path,
                                                 folder.FolderName,
                                                 folder.FolderPath,
                                                 restorePath));
                    // The loop goes on after a failure so that every folder with a missing root
                    // gets its own message.
                    isValid = false;
                    continue;
                }
            }

            return isValid;
        }
    }
}
