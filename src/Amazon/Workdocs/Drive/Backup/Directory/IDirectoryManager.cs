/*
 * Keeps the set of tracked directories: applies given removals and additions, cleans up deleted
 * directories, and returns the current set.
 */
using System.Collections.Generic;

namespace Amazon.Workdocs.Drive.Backup.Directory
{
    public interface IDirectoryManager
    {
        void UpdateTrackingDirectories(ISet<string> existingDirectoriesToRemoveSet, ISet<string> newDirectoriesToAddSet);

        void CleanupDeletedDirectories();

        ISet<string> GetTrackedDirectoriesSet();
    }
}
