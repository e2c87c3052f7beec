using System.Collections.Generic;
using IxbeRex;

namespace Amazon.Workdocs.Drive.Backup.BlacklistedPath
{
    /// <summary>
    /// This class represents basic implementation of IBlacklistedPathsProvider
    /// interface. Contains common paths that can't be backed up. Sub-classes of
    /// this class will be contributing additional paths those are not backed.
    /// </summary>
    public abstract class BlacklistedPathsProvider : IBlacklistedPathsProvider
    {
        /// <summary>
        /// Subclasses add their own paths to this set, so it starts out holding only the common
        /// entries below.
        /// </summary>
        protected ISet<string> blacklistedPathsSet;

        /// <summary>
        /// It holds the common blacklisted paths those will be not backed up.
        /// They are APP_DATA_PATH and the mount point.
        /// </summary>
        /// <param name="mountPoint">Path where the documents are mounted at local drive.</param>
        public BlacklistedPathsProvider(string mountPoint)
        {
            // Because this is a set, a mount point equal to APP_DATA_PATH yields one entry, and a
            // null mountPoint is stored as a null element.
            blacklistedPathsSet = new HashSet<string>()
                {
                    Constants.APP_DATA_PATH,
                    mountPoint,
                };
        }

        /// <summary>
        /// Subclasses will use this method to return the list of paths those will not be backedup.
        /// </summary>
        public abstract ISet<string> GetBlacklistedPaths();
    }
}
