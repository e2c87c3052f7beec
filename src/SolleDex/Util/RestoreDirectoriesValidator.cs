/*
 * Validates a restore request before it runs, returning a list of messages, or null when the
 * request is valid. It first requires at least one marked folder. Then, for each marked non-system
 * folder, it computes the restore target the same way the builder does and checks that the
 * target's root exists. Each step's messages are returned on their own, so a request with nothing
 * marked never reaches the path check.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolleDex.UIDataModel;
using SolleDex.UIDataModel.Restore;
using IxbeRex.Assets;

namespace SolleDex.Util
{
    static class RestoreDirectoriesValidator
    {
        public static List<string> ValidateRestoreRequest(RestoreRequest restoreRequest)
        {
            List<string> errorsList;
            // Here each helper returns true when the request is valid.
            if (!ValidateFoldersToRestoreList(restoreRequest.FoldersToRestoreList, out errorsList))
            {
                return errorsList;
            }
            if (!ValidateFolderPaths(restoreRequest, out errorsList))
            {
                return errorsList;
            }
            return null;
        }

        private static bool ValidateFoldersToRestoreList(List<UIBackupFolder> foldersToRestoreList, out List<string> errorsList)
        {
            errorsList = new List<string>();
            // A null or empty list gets the same message as a list in which nothing is marked.
            if (foldersToRestoreList == null || !foldersToRestoreList.Any())
            {
                errorsList.Add(StringResources.No_Folders_Marked_To_Restore_Message);
                return false;
            }
            var foldersToRestore = foldersToRestoreList.Where(folderToRestore => folderToRestore.IsMarked).ToList();
            if (!foldersToRestore.Any())
            {
                errorsList.Add(StringResources.No_Folders_Marked_To_Restore_Message);
                return false;
            }
            return true;
        }

        private static bool ValidateFolderPaths(RestoreRequest restoreRequest, out List<string> errorsList)
        {
            errorsList = new List<string>();
            var isValid = true;
            var foldersToRestore = restoreRequest.FoldersToRestoreList.Where(folderToRestore => folderToRestore.IsMarked).ToList();
            foreach (var uiBackupFolder in foldersToRestore)
            {
                if (!uiBackupFolder.IsSystemFolder)
                {
                   // A blank RestorePath means the folder's own path. Otherwise the folder's path
                   // minus its root is placed under RestorePath.
                   var folderPath = BackupAndRestoreUtil.PrepareRestorePath(uiBackupFolder, restoreRequest.RestorePath);
                   // Only the root of the target is checked, for example D:\ for D:\Restore\Data.
                   // A missing subfolder is not reported here.
                   var drive = Path.GetPathRoot(folderPath);
                   if (!Directory.Exists(drive))
                   {
                       errorsList.Add(string.Format(StringResources.Backup_No_Restore_Path, uiBackupFolder.FolderName, uiBackupFolder.FolderPath, drive));
                       isValid = false;
                   }
                }
            }
            return isValid;
        }
    }
}
