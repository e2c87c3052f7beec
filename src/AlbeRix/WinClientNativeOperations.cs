/*
 * Implements the native operations contract for the Windows client. File IDs, hard links and
 * change notices are delegated to FileSystemUtils, messages go to the injected system
 * notification, and the remaining checks are decided locally. Process checks compare the end of a
 * full process path while ignoring case, so a missing name never counts as a preview host or a
 * user process.
 */
using IxbeRex.Native;
using AlbeRix.FileSystem;
using AlbeRix.View.SystemTray;
using IxbeRex.Util;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace AlbeRix
{
    public class WinClientNativeOperations : INativeOperations
    {
        private readonly IWindowsSystemNotification systemNotification;

        public WinClientNativeOperations(IWindowsSystemNotification systemNotification)
        {
            this.systemNotification = systemNotification;
        }

        public long GetFileId(String fullPath)
        {
            return FileSystemUtils.GetFileId(fullPath);
        }

        public void CreateHardLink(String hardlinkPath, String fullPath)
        {
            FileSystemUtils.CreateHardLink(hardlinkPath, fullPath);
        }

        public void FileOrFolderUpdated(String path)
        {
            FileSystemUtils.FileOrFolderUpdated(path);
        }

        public void InvalidateFolderPath(String folderMountPath)
        {
            // Folder invalidation reuses the same update notice that is sent for a single file or
            // folder.
            FileSystemUtils.FileOrFolderUpdated(folderMountPath);
        }

        /// <summary>
        /// Windows' preview handlers open a file only to show it: they do not fetch a document that is not present.
        /// </summary>
        public Boolean ShouldDisablePreview(Optional<String> processName)
        {
            // Example: a path ending in \system32\PrevHost.exe matches, but a bare "prevhost.exe"
            // with no leading backslash does not.
            return processName.HasValue && processName.Value.EndsWith(@"\prevhost.exe", StringComparison.OrdinalIgnoreCase);
        }

        public Boolean IsPortAvailable(int port)
        {
            // Only listening TCP endpoints are checked. A port used only by UDP, or only by an
            // outgoing TCP connection, still counts as available.
            return !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(endPoint => endPoint.Port == port);
        }

        public Boolean IsUserProcess(Optional<String> processName)
        {
            if(!processName.HasValue)
            {
                return false;
            }

            foreach(String userActionProcessName in USER_ACTION_PROCESS_NAMES)
            {
                // Returns on the first suffix that matches. With the single entry in the list,
                // this means any path ending in \explorer.exe.
                if(processName.Value.EndsWith(userActionProcessName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Each suffix starts with a backslash, so a name that merely ends in the same letters,
        /// such as myexplorer.exe, does not match.
        /// </summary>
        public static readonly IList<String> USER_ACTION_PROCESS_NAMES = new List<String>
        {
            @"\explorer.exe"
        };

        public void ShowMessage(string message)
        {
            systemNotification.ShowNotification(message);
        }
    }
}
