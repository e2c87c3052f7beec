/*
 * Carries one file's sync state. DriveStatusMonitor's file observer keys its per-file state on
 * FullPath, not on FileName.
 */
namespace RenvaLia.StatusMonitor
{
    public class FileSyncStatus : EventComponent
    {
        public readonly string FileName;
        public readonly string FullPath;
        public readonly FileSyncState State;

        public FileSyncStatus(string fileName, string fullPath, DriveComponent source, FileSyncState state) : base(source)
        {
            FileName = fileName;
            FullPath = fullPath;
            State = state;
        }
    }
}
