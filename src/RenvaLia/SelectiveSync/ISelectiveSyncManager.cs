using System.Collections.Generic;

namespace RenvaLia.SelectiveSync
{
    /// <summary>
    /// Chooses the folders of the user's documents that are kept offline: a folder kept offline is a favorite, whose
    /// documents the favorites sync downloads.
    /// </summary>
    public interface ISelectiveSyncManager
    {
        /// <returns>the folders directly in My Documents, each with whether it is kept offline</returns>
        List<OfflineSelectionFolder> ListFolders();

        /// <summary>
        /// Keeps the folder offline, or stops keeping it offline.
        /// </summary>
        void SetOffline(OfflineSelectionFolder folder, bool offline);
    }

    public class OfflineSelectionFolder
    {
        public readonly string Id;
        public readonly string Name;

        /// <summary>
        /// The folder's path on the drive.
        /// </summary>
        public readonly string DrivePath;

        public readonly bool IsOffline;

        public OfflineSelectionFolder(string id, string name, string drivePath, bool isOffline)
        {
            Id = id;
            Name = name;
            DrivePath = drivePath;
            IsOffline = isOffline;
        }
    }
}
