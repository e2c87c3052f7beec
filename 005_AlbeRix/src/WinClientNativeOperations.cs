using RenvaLia.Native;
using AlbeRix.FileSystem;
using AlbeRix.View.SystemTray;
using IxbeRex.Util;
using System.Collections.Generic;
using System;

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

        public Boolean CreateHardLink(String hardlinkPath, String fullPath)
        {
            return FileSystemUtils.CreateHardLink(hardlinkPath, fullPath);
        }

        public void FileOrFolderUpdated(String path)
        {
            FileSystemUtils.FileOrFolderUpdated(path);
        }

        public Boolean IsUserProcess(Optional<String> processName)
        {
            if(!processName.HasValue)
            {
                return false;
            }

            foreach(String userActionProcessName in USER_ACTION_PROCESS_NAMES)
            {
                if(processName.Value.EndsWith(userActionProcessName, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        private static readonly IList<String> USER_ACTION_PROCESS_NAMES = new List<String>
        {
            @"\explorer.exe"
        };

        public void ShowMessage(string message)
        {
            systemNotification.ShowNotification(message);
        }
    }
}
