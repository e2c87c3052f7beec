using System.Collections.Generic;

namespace Amazon.Workdocs.Drive.Backup.BlacklistedPath
{
    /// <summary>
    /// The paths that are never backed up: the drive's application data and the mount point.
    /// </summary>
    public class DefaultBlacklistedPathsProvider : BlacklistedPathsProvider
    {
        public DefaultBlacklistedPathsProvider(string mountPoint) : base(mountPoint)
        {
        }

        public override ISet<string> GetBlacklistedPaths()
        {
            return blacklistedPathsSet;
        }
    }
}
