using System;
using IxbeRex.Metrics;
using IxbeRex.Util;
using RenvaLia.Sync;

namespace RenvaLia.StorageProvider
{
    /// <summary>
    /// Decides whether a local change may be made to a resource of the drive.
    /// </summary>
    public interface IPermissionsManager
    {
        bool IsCreateInRootDisallowed(string relativePath);

        bool IsActionAllowed(Actions action, string relativePath, string newRelativePath, Optional<string> processName,
            MetricsReport metricsReport);
    }

    public enum PermissionMode
    {
        READ_ONLY,
        READ_WRITE
    }

    /// <summary>
    /// Permissions that can switch the whole drive to read-only.
    /// </summary>
    public interface IEnhancedPermissionsManager : IPermissionsManager
    {
        PermissionMode PermissionMode { get; }

        void Update(PermissionMode permissionMode);
    }
}
