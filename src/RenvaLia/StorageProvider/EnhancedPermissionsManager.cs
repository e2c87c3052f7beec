using IxbeRex.Metrics;
using IxbeRex.Util;
using log4net;
using RenvaLia.FeatureManager;
using RenvaLia.Sync;
using FeatureFetcher = RenvaLia.FeatureManager.FeatureFetcher;

namespace RenvaLia.StorageProvider
{
    /// <summary>
    /// Permissions of the storage provider, unless the drive is read-only: then no change is allowed,
    /// but for changes to local-only resources when the feature allows them.
    /// </summary>
    public class EnhancedPermissionsManager : IEnhancedPermissionsManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(EnhancedPermissionsManager));

        private readonly IFeatureManager featureManager;
        private readonly IPermissionsManager permissionsManager;
        private volatile PermissionMode permissionMode = PermissionMode.READ_WRITE;

        public EnhancedPermissionsManager(IFeatureManager featureManager, IPermissionsManager permissionsManager)
        {
            this.featureManager = featureManager;
            this.permissionsManager = permissionsManager;
        }

        public PermissionMode PermissionMode => permissionMode;

        public void Update(PermissionMode permissionMode)
        {
            if (this.permissionMode != permissionMode)
            {
                LOG.Info($"Switching the drive to {permissionMode}");
                this.permissionMode = permissionMode;
            }
        }

        public bool IsCreateInRootDisallowed(string relativePath)
        {
            return permissionsManager.IsCreateInRootDisallowed(relativePath);
        }

        public bool IsActionAllowed(Actions action, string relativePath, string newRelativePath, Optional<string> processName,
            MetricsReport metricsReport)
        {
            if (permissionMode == PermissionMode.READ_ONLY && !IsLocalOnlyChangeAllowed(action))
            {
                metricsReport.AddCount("ReadOnly.Disallowed." + action, 1);
                return false;
            }
            return permissionsManager.IsActionAllowed(action, relativePath, newRelativePath, processName, metricsReport);
        }

        private bool IsLocalOnlyChangeAllowed(Actions action)
        {
            return (action == Actions.CreateLocal || action == Actions.CreateLocalFolder)
                   && featureManager.IsFeatureEnabled(FeatureFetcher.FeatureName.EnhancedPermissionsManagerAllowWriteToLocalOnly);
        }
    }
}
