/*
 * Checks the folders newly picked for backup and returns error messages, or null when nothing is
 * wrong. Only entries not marked as existing backups are checked. The checks run in a fixed order:
 * duplicates within the input, overlap with directories already tracked in the database, whole
 * drive roots, then blacklisted paths. The first check that finds a problem ends the chain, so the
 * returned list holds only that check's messages. The input folder is lowercased before each
 * comparison, so matching ignores the case of what the user typed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxbeRex.Assets;
using IxbeRex;
using log4net;
using Amazon.Workdocs.Drive.Backup.UIDataModel;

namespace Amazon.Workdocs.Drive.Backup.Validator
{
    static class BackupDirectoriesValidator
    {
        public static List<string> ValidateNewWatchedDirectoriesList(List<UIBackupFolder> watchedDirectoriesList,
                                                                     ISet<string> watchedDirectoriesinDbSet, 
                                                                     IBlacklistedPathValidator blacklistedPathValidator) 
        {
            // Folders already backed up are left out, so they cannot trigger duplicate or overlap
            // errors against the database set they came from.
            var newWatchedDirectoriesList = watchedDirectoriesList.FindAll(watchedDirectory => !watchedDirectory.IsExistingBackup);

            // Check duplicates.
            if (ValidateDuplicates(newWatchedDirectoriesList, out var errorsList))
                return errorsList;

            // Check conflicts with existing directories in db.
            if (ValidateConflictsWithExistingDirectoriesInDb(newWatchedDirectoriesList, watchedDirectoriesinDbSet, out errorsList))
                return errorsList;

            // Check conflicts with root directory
            if (ValidateRootDirectories(newWatchedDirectoriesList, out errorsList))
                return errorsList;

            // Check for blacklisted paths
            if (ValidateBlacklistedPaths(newWatchedDirectoriesList, blacklistedPathValidator, out errorsList))
                return errorsList;

            // No errors
            return null;
        }

        private static bool ValidateRootDirectories(List<UIBackupFolder> newWatchedDirectoriesList, out List<string> errorsList)
        {
            var hasErrors = false;
            errorsList = new List<string>();
            foreach (var watchedDirectory in newWatchedDirectoriesList)
            {
                var filepath = watchedDirectory.FolderPath;
                // The path is lowercased and gets a trailing Constants.ROOT_RELATIVE_PATH if it
                // lacks one, so both sides of the comparison below start from the same string.
                var filePathLower = filepath.ToLower();
                if (!filePathLower.EndsWith(Constants.ROOT_RELATIVE_PATH)) {
                    filePathLower +=  Constants.ROOT_RELATIVE_PATH;
                }
                var dirInfo = new DirectoryInfo(filePathLower).FullName;

                // If the resolved full path equals the root of that same path, the user picked a
                // whole drive, which is reported once per such folder.
                if (dirInfo == new DirectoryInfo(filePathLower).Root.FullName) 
                {
                    errorsList.Add(String.Format(StringResources.Backup_Root_Path_Error, filepath));
                    hasErrors = true;
                }
            }
            return hasErrors;
        }

        private static bool ValidateBlacklistedPaths(List<UIBackupFolder> newWatchedDirectoriesList, IBlacklistedPathValidator blacklistedPathValidator, out List<string> errorsList)
        {
            var hasErrors = false;
            errorsList = new List<string>();

            foreach (var watchedDirectory in newWatchedDirectoriesList)
            {
                var filepath = watchedDirectory.FolderPath;

                if (blacklistedPathValidator.IsPathBlacklisted(filepath)) 
                {
                    hasErrors = true;
                    errorsList.Add(String.Format(StringResources.Backup_Blacklisted_Path_Error, filepath));
                }
            }
            return hasErrors;
        }

        private static bool ValidateConflictsWithExistingDirectoriesInDb(List<UIBackupFolder> newWatchedDirectoriesList, ISet<string> watchedDirectoriesinDbSet, out List<string> errorsList)
        {
            var hasErrors = false;

            errorsList = new List<string>();

            // Check for the conflict if the directory is already present in the database
           foreach (var directory in newWatchedDirectoriesList)
            {
                // The exact-match test below looks up this lowercased string in the set as given,
                // while the loop further down also lowercases the database side.
                var filepathLower = directory.FolderPath.ToLower();

                if (watchedDirectoriesinDbSet.Contains(filepathLower))
                {
                    errorsList.Add(String.Format(StringResources.Backup_Directory_Already_Backedup, directory.FolderPath));
                    hasErrors = true;
                }

                // Check for the conflict if the directory is already included in any existing directory
                foreach (var existingPath in watchedDirectoriesinDbSet)
                {
                    if (IsSameOrChildPath(filepathLower, existingPath.ToLower()))
                    {
                        errorsList.Add(String.Format(StringResources.Backup_Parent_Directory_Error_Message, directory.FolderPath, existingPath));
                        hasErrors = true;
                        break;
                    }

                    // Check for the conflict if the directory is part of any old path  
                    if (IsSameOrChildPath(existingPath.ToLower(), filepathLower))
                    {
                        errorsList.Add(String.Format(StringResources.Backup_Subdirectory_Error_Message, directory.FolderPath, existingPath));
                        hasErrors = true;
                        break;
                    }
                }
            }

            return hasErrors;
        }

        /// <summary>
        /// Prefix match that respects path boundaries. For example, "c:\data\docs" against base
        /// "c:\data" is a child because the next character is a separator, while "c:\database" is
        /// not because the next character is 'b'.
        /// </summary>
        private static bool IsSameOrChildPath(string path, string basePath)
        {
            if (!path.StartsWith(basePath))
                return false;
            if (path.Length == basePath.Length)
                return true;
            // A base that already ends in a separator counts as a boundary by itself, so
            // "c:\data\" against "c:\data\docs" also matches.
            return basePath.EndsWith(Path.DirectorySeparatorChar.ToString())
                || basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString())
                || path[basePath.Length] == Path.DirectorySeparatorChar
                || path[basePath.Length] == Path.AltDirectorySeparatorChar;
        }

        /// <summary>
        /// Each repeat after the first occurrence adds a message, so three copies of one folder
        /// give two errors.
        /// </summary>
        private static bool ValidateDuplicates(List<UIBackupFolder> newWatchedDirectoriesList, out List<string> errorsList)
        {
            var hasErrors = false;

            errorsList = new List<string>();

            ISet<string> synk = new HashSet<string>();

            // Check for duplicate directories in the input
            foreach (var wd in newWatchedDirectoriesList)
            {
                var filepathLower = wd.FolderPath.ToLower();

                if (synk.Contains(filepathLower))
                {
                    errorsList.Add(String.Format(StringResources.Duplicate_Folder_For_Backup_Error, wd.FolderPath));
                    hasErrors = true;
                }

                // Adding a path that is already present leaves the set unchanged, so later repeats
                // are still caught.
                synk.Add(filepathLower);
            }

            return hasErrors;
        }
    }
}
