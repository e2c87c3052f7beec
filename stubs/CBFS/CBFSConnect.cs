// Stand-in for the CBFS Connect driver (a device; see README, stubs/): the driver's component, its callbacks as events, mount and unmount.
using System;

namespace CBFS_Connect
{
    /// <summary>
    /// The driver's component. The driver needs a runtime licence; the stand-in refuses every key when the storage
    /// is created (as the driver refuses the placeholder key that the code passes), so nothing mounts here.
    /// The driver's callbacks are the events below; a test raises them with the <c>Raise…</c> methods, as the
    /// driver does after a mount: each returns its arguments with what the handler gave back.
    /// </summary>
    public class CBFSConnect : IDisposable
    {
        /// <summary>The error number of a refused runtime licence (ERROR_INVALID_PARAMETER).</summary>
        public const int ERROR_INVALID_LICENSE = 87;

        private const int ERROR_NOT_READY = 21;

        public event EventHandler<CBFSConnectGetVolumeSizeEventArgs> OnGetVolumeSize;
        public event EventHandler<CBFSConnectGetVolumeLabelEventArgs> OnGetVolumeLabel;
        public event EventHandler<CBFSConnectCreateFileEventArgs> OnCreateFile;
        public event EventHandler<CBFSConnectOpenFileEventArgs> OnOpenFile;
        public event EventHandler<CBFSConnectCloseFileEventArgs> OnCloseFile;
        public event EventHandler<CBFSConnectGetFileInfoEventArgs> OnGetFileInfo;
        public event EventHandler<CBFSConnectEnumerateDirectoryEventArgs> OnEnumerateDirectory;
        public event EventHandler<CBFSConnectCloseDirectoryEnumerationEventArgs> OnCloseDirectoryEnumeration;
        public event EventHandler<CBFSConnectReadFileEventArgs> OnReadFile;
        public event EventHandler<CBFSConnectWriteFileEventArgs> OnWriteFile;
        public event EventHandler<CBFSConnectSetEndOfFileEventArgs> OnSetEndOfFile;
        public event EventHandler<CBFSConnectSetFileAttributesEventArgs> OnSetFileAttributes;
        public event EventHandler<CBFSConnectCanFileBeDeletedEventArgs> OnCanFileBeDeleted;
        public event EventHandler<CBFSConnectDeleteFileEventArgs> OnDeleteFile;
        public event EventHandler<CBFSConnectRenameOrMoveFileEventArgs> OnRenameOrMoveFile;

        public string ProductName { get; private set; }

        public string RuntimeLicense { get; set; }

        /// <summary>The longest name of one path component that the driver lets through.</summary>
        public uint MaxFileNameLength { get; set; } = 255;

        /// <summary>Whether the media is mounted: never here, as the licence check refuses the storage.</summary>
        public bool Active
        {
            get { return false; }
        }

        /// <summary>
        /// Reports whether a module of the driver (driver, network redirector, mount notifier) is installed for the
        /// product: the driver is a device that is not here, so none is.
        /// </summary>
        public static void GetModuleStatus(string productName, uint module, ref bool installed, ref int installedVersion,
            ref int requiredVersion, ref SERVICE_STATUS serviceStatus)
        {
            installed = false;
            installedVersion = 0;
            requiredVersion = 0;
            serviceStatus.dwCurrentState = SERVICE_STATUS.SERVICE_STOPPED;
        }

        public void Initialize(string productName)
        {
            ProductName = productName;
        }

        /// <summary>
        /// Creates the virtual storage; the driver checks the runtime licence here and refuses it.
        /// </summary>
        public void CreateStorage()
        {
            throw new ECBFSConnectError(ERROR_INVALID_LICENSE,
                "Invalid runtime license key: the CBFS Connect driver refuses to create the storage of '" + ProductName + "'");
        }

        public void MountMedia(int timeoutMilliseconds)
        {
            throw new ECBFSConnectError(ERROR_NOT_READY, "The storage is not created");
        }

        /// <summary>
        /// Makes the storage visible at a drive letter or folder, and as the network share \\networkName when one is given.
        /// </summary>
        public void AddMountingPoint(string mountingPoint, string networkName)
        {
            throw new ECBFSConnectError(ERROR_NOT_READY, "The storage is not created");
        }

        public void DeleteMountingPoint(string mountingPoint)
        {
        }

        public void UnmountMedia(bool forceUnmount)
        {
        }

        public void DeleteStorage(bool forceUnmount)
        {
        }

        public void Dispose()
        {
            DeleteStorage(true);
        }

        public CBFSConnectGetVolumeSizeEventArgs RaiseGetVolumeSize(CBFSConnectGetVolumeSizeEventArgs e) => Raise(OnGetVolumeSize, e);

        public CBFSConnectGetVolumeLabelEventArgs RaiseGetVolumeLabel(CBFSConnectGetVolumeLabelEventArgs e) => Raise(OnGetVolumeLabel, e);

        public CBFSConnectCreateFileEventArgs RaiseCreateFile(CBFSConnectCreateFileEventArgs e) => Raise(OnCreateFile, e);

        public CBFSConnectOpenFileEventArgs RaiseOpenFile(CBFSConnectOpenFileEventArgs e) => Raise(OnOpenFile, e);

        public CBFSConnectCloseFileEventArgs RaiseCloseFile(CBFSConnectCloseFileEventArgs e) => Raise(OnCloseFile, e);

        public CBFSConnectGetFileInfoEventArgs RaiseGetFileInfo(CBFSConnectGetFileInfoEventArgs e) => Raise(OnGetFileInfo, e);

        public CBFSConnectEnumerateDirectoryEventArgs RaiseEnumerateDirectory(CBFSConnectEnumerateDirectoryEventArgs e) => Raise(OnEnumerateDirectory, e);

        public CBFSConnectCloseDirectoryEnumerationEventArgs RaiseCloseDirectoryEnumeration(CBFSConnectCloseDirectoryEnumerationEventArgs e) => Raise(OnCloseDirectoryEnumeration, e);

        public CBFSConnectReadFileEventArgs RaiseReadFile(CBFSConnectReadFileEventArgs e) => Raise(OnReadFile, e);

        public CBFSConnectWriteFileEventArgs RaiseWriteFile(CBFSConnectWriteFileEventArgs e) => Raise(OnWriteFile, e);

        public CBFSConnectSetEndOfFileEventArgs RaiseSetEndOfFile(CBFSConnectSetEndOfFileEventArgs e) => Raise(OnSetEndOfFile, e);

        public CBFSConnectSetFileAttributesEventArgs RaiseSetFileAttributes(CBFSConnectSetFileAttributesEventArgs e) => Raise(OnSetFileAttributes, e);

        public CBFSConnectCanFileBeDeletedEventArgs RaiseCanFileBeDeleted(CBFSConnectCanFileBeDeletedEventArgs e) => Raise(OnCanFileBeDeleted, e);

        public CBFSConnectDeleteFileEventArgs RaiseDeleteFile(CBFSConnectDeleteFileEventArgs e) => Raise(OnDeleteFile, e);

        public CBFSConnectRenameOrMoveFileEventArgs RaiseRenameOrMoveFile(CBFSConnectRenameOrMoveFileEventArgs e) => Raise(OnRenameOrMoveFile, e);

        private T Raise<T>(EventHandler<T> handler, T e) where T : CBFSConnectEventArgs
        {
            handler?.Invoke(this, e);
            return e;
        }
    }
}
