/*
 * Declares native file and process operations: file ids, hard links, change notices, user-process
 * checks and messages.
 */
using IxbeRex.Util;

namespace RenvaLia.Native
{
    public interface INativeOperations
    {
        long GetFileId(string fullPath);

        bool CreateHardLink(string hardlinkPath, string fullPath);

        void FileOrFolderUpdated(string path);

        bool IsUserProcess(Optional<string> processName);

        void ShowMessage(string message);
    }
}
