/*
 * Permission checks for an S3-backed store. Creating or updating files and folders is always
 * allowed. Deleting or moving is refused only when the path equals the storage provider's root
 * folder Id. Any other action is refused. The root metadata is fetched from the provider on every
 * delete or move check.
 */
using RenvaLia.Sync;
using IxbeRex.Metrics;
using IxbeRex.Util;
using System;

namespace RenvaLia.StorageProvider.S3
{
    /// <summary>
    /// S3 Implementation of IPermissionsManager.
    /// </summary>
    public class S3PermissionsManager : IPermissionsManager
    {
        private static readonly log4net.ILog LOG = log4net.LogManager
                    .GetLogger(typeof(S3PermissionsManager));
        private readonly IStorageProvider storageProvider;
        public S3PermissionsManager(IStorageProvider storageProvider)
        {
            this.storageProvider = storageProvider;
        }
        /// <summary>
        /// Creation at the root is never blocked, whatever the path.
        /// </summary>
        public bool IsCreateInRootDisallowed(string relativePath)
        {
            return false;
        }

        public bool IsActionAllowed(Actions action, String relativePath, String newRelativePath,
    Optional<String> processName, MetricsReport metricsReport)
        {
            switch (action)
            {
                case Actions.Create:
                case Actions.Update:
                case Actions.CreateFolder:
                    return true;
                case Actions.Delete:
                case Actions.Move:
                case Actions.DeleteFolder:
                case Actions.MoveFolder:
                    // For example, if the root Id and relativePath are both "root", Delete and
                    // Move return false; any other path returns true.
                    return !storageProvider.GetRootFolderMetadata().Id.Equals(relativePath);
                // Any Actions value not listed above is denied.
                default:
                    return false;
            }
        }
    }
}
