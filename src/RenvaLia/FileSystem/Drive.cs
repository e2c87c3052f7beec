using System;
using CBFS_Connect;
using IxbeRex;
using IxbeRex.Metrics;
using IxbeRex.Util;
using log4net;
using RenvaLia.Cache;

namespace RenvaLia.FileSystem
{
    /// <summary>
    /// The virtual drive: the CBFS Connect driver's component, with the file system's handlers on its callbacks,
    /// mounted at the drive path. The driver needs its runtime licence to create the storage.
    /// </summary>
    public class Drive : IDisposable
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(Drive));

        private const int MOUNT_TIMEOUT_MILLISECONDS = 30000;

        private readonly FileSystemManager fileSystem;
        private readonly IAsyncFetchFolderManager asyncFetchFolderManager;
        private readonly string name;
        private readonly string licenceKey;
        private readonly string drivePath;

        public Drive(FileSystemManager fileSystem, IAsyncFetchFolderManager asyncFetchFolderManager, string name, string licenceKey,
            string drivePath, uint maxPathComponentLength)
        {
            this.fileSystem = Objects.RequireNonNull(fileSystem);
            this.asyncFetchFolderManager = Objects.RequireNonNull(asyncFetchFolderManager);
            this.name = name;
            this.licenceKey = licenceKey;
            this.drivePath = Objects.RequireNonNull(drivePath);

            Connect = new CBFSConnect { MaxFileNameLength = maxPathComponentLength };
            Connect.OnGetVolumeSize += fileSystem.OnGetVolumeSize;
            Connect.OnGetVolumeLabel += fileSystem.OnGetVolumeLabel;
            Connect.OnCreateFile += fileSystem.OnCreateFile;
            Connect.OnOpenFile += fileSystem.OnOpenFile;
            Connect.OnCloseFile += fileSystem.OnCloseFile;
            Connect.OnGetFileInfo += fileSystem.OnGetFileInfo;
            Connect.OnEnumerateDirectory += fileSystem.OnEnumerateDirectory;
            Connect.OnCloseDirectoryEnumeration += fileSystem.OnCloseDirectoryEnumeration;
            Connect.OnReadFile += fileSystem.OnReadFile;
            Connect.OnWriteFile += fileSystem.OnWriteFile;
            Connect.OnSetEndOfFile += fileSystem.OnSetEndOfFile;
            Connect.OnSetFileAttributes += fileSystem.OnSetFileAttributes;
            Connect.OnCanFileBeDeleted += fileSystem.OnCanFileBeDeleted;
            Connect.OnDeleteFile += fileSystem.OnDeleteFile;
            Connect.OnRenameOrMoveFile += fileSystem.OnRenameOrMoveFile;
        }

        /// <summary>
        /// The driver's component, whose callbacks the file system handles.
        /// </summary>
        internal CBFSConnect Connect { get; }

        /// <summary>
        /// Creates the storage with the runtime licence, mounts it at the drive path (shared on the network as
        /// \\VirtualDisk) and starts fetching the root folder.
        /// </summary>
        /// <exception cref="ECBFSConnectError">when the driver refuses the licence or the mount</exception>
        public void Mount(MetricsReport report)
        {
            LOG.Info($"Mounting the drive at '{drivePath}'");
            try
            {
                report.Instrument("mountDrive", () =>
                {
                    Connect.Initialize(name);
                    Connect.RuntimeLicense = licenceKey;
                    Connect.CreateStorage();
                    Connect.MountMedia(MOUNT_TIMEOUT_MILLISECONDS);
                    Connect.AddMountingPoint(drivePath, fileSystem.VirtualDisk);
                }, false);
            }
            catch (ECBFSConnectError e)
            {
                LOG.Error($"The driver refused to mount the drive at '{drivePath}': error={e.ErrorCode}", e);
                Functions.RunSafely(() => Connect.DeleteStorage(true), Optional.of("Drive.Mount"), true);
                throw;
            }

            asyncFetchFolderManager.AsyncFetchFolder(Constants.ROOT_RELATIVE_PATH, report, false);
        }

        /// <summary>
        /// Unmounts the drive, if it is mounted, and deletes the storage. Never throws (it runs at shutdown).
        /// </summary>
        public void Unmount(MetricsReport report)
        {
            report.AddCount("unmountDrive", Connect.Active ? 1 : 0);
            Functions.RunSafely(DeleteStorage, Optional.of("Drive.Unmount"), true);
        }

        public void Dispose()
        {
            Functions.RunSafely(DeleteStorage, Optional.of("Drive.Dispose"), true);
            Connect.Dispose();
        }

        private void DeleteStorage()
        {
            if (Connect.Active)
            {
                LOG.Info($"Unmounting the drive at '{drivePath}'");
                Connect.DeleteMountingPoint(drivePath);
                Connect.UnmountMedia(true);
            }
            Connect.DeleteStorage(true);
        }
    }
}
