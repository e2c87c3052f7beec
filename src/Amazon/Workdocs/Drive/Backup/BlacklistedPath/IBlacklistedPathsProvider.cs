/*
 * Supplies the set of paths that backup treats as blacklisted.
 */
using System.Collections.Generic;

namespace Amazon.Workdocs.Drive.Backup.BlacklistedPath
{
    public interface IBlacklistedPathsProvider
    {
        ISet<string> GetBlacklistedPaths();
    }
}
