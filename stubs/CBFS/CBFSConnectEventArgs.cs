// Stand-in for the CBFS Connect driver (a device; see README, stubs/): the arguments of the driver's callbacks.
using System;

namespace CBFS_Connect
{
    /// <summary>
    /// What every callback carries: the process whose request the driver passes on, and the result that the
    /// handler gives back (0 = success, else a Windows error number that the driver returns to that process).
    /// </summary>
    public class CBFSConnectEventArgs : EventArgs
    {
        /// <summary>Full path of the process that made the request; null when the driver does not know it.</summary>
        public string ProcessName { get; set; }

        /// <summary>Set by the handler: 0 on success, else a Windows error number.</summary>
        public int ResultCode { get; set; }
    }

    /// <summary>
    /// The description of a file or folder that the handler gives back (get-file-info, directory listing).
    /// Times are UTC.
    /// </summary>
    public class CBFSConnectFileDataEventArgs : CBFSConnectEventArgs
    {
        /// <summary>Windows file attributes (FILE_ATTRIBUTE_*).</summary>
        public uint Attributes { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public long Size { get; set; }
    }

    public class CBFSConnectGetVolumeSizeEventArgs : CBFSConnectEventArgs
    {
        /// <summary>The driver's sector size in bytes.</summary>
        public int SectorSize { get; set; } = 512;

        public long TotalSectors { get; set; }
        public long AvailableSectors { get; set; }
    }

    public class CBFSConnectGetVolumeLabelEventArgs : CBFSConnectEventArgs
    {
        public string VolumeLabel { get; set; }
    }

    /// <summary>
    /// A new file or folder (FILE_ATTRIBUTE_DIRECTORY in <see cref="Attributes"/>). The handler stores its
    /// per-file context in <see cref="FileContext"/>; the driver passes it back on each later call for the file.
    /// </summary>
    public class CBFSConnectCreateFileEventArgs : CBFSConnectEventArgs
    {
        public string FileName { get; set; }
        /// <summary>Windows access mask (GENERIC_WRITE, DELETE, FILE_WRITE_DATA, ...).</summary>
        public uint DesiredAccess { get; set; }
        public uint Attributes { get; set; }
        public IntPtr FileContext { get; set; }
    }

    /// <summary>
    /// The first open of an existing file or folder. The handler stores its per-file context in
    /// <see cref="FileContext"/>; the driver passes it back on each later call for the file, until
    /// <see cref="CBFSConnect.OnCloseFile"/> (after the last handle is closed).
    /// </summary>
    public class CBFSConnectOpenFileEventArgs : CBFSConnectEventArgs
    {
        public string FileName { get; set; }
        public uint DesiredAccess { get; set; }
        public IntPtr FileContext { get; set; }
    }

    public class CBFSConnectCloseFileEventArgs : CBFSConnectEventArgs
    {
        public string FileName { get; set; }
        public IntPtr FileContext { get; set; }
    }

    /// <summary>
    /// Whether a file or folder exists, and its description when it does.
    /// </summary>
    public class CBFSConnectGetFileInfoEventArgs : CBFSConnectFileDataEventArgs
    {
        public string FileName { get; set; }
        public bool FileExists { get; set; }
    }

    /// <summary>
    /// One entry of a folder listing per call: the driver calls again with the same
    /// <see cref="EnumerationContext"/> until <see cref="FileFound"/> is false, then
    /// <see cref="CBFSConnect.OnCloseDirectoryEnumeration"/>.
    /// </summary>
    public class CBFSConnectEnumerateDirectoryEventArgs : CBFSConnectFileDataEventArgs
    {
        public string DirectoryName { get; set; }
        /// <summary>Wildcard mask of the names to list ("*" = all).</summary>
        public string Mask { get; set; } = "*";
        /// <summary>Start the listing again from its first entry.</summary>
        public bool Restart { get; set; }
        /// <summary>The handler's context of this listing (IntPtr.Zero on the first call).</summary>
        public IntPtr EnumerationContext { get; set; }

        public bool FileFound { get; set; }
        /// <summary>The entry's name (not its path).</summary>
        public string FileName { get; set; }
    }

    public class CBFSConnectCloseDirectoryEnumerationEventArgs : CBFSConnectEventArgs
    {
        public string DirectoryName { get; set; }
        public IntPtr EnumerationContext { get; set; }
    }

    public class CBFSConnectReadFileEventArgs : CBFSConnectEventArgs
    {
        public string FileName { get; set; }
        public IntPtr FileContext { get; set; }
        public long Position { get; set; }
        /// <summary>Receives the bytes read, from index 0.</summary>
        public byte[] Buffer { get; set; }
        public int BytesToRead { get; set; }
        public int BytesRead { get; set; }
    }

    public class CBFSConnectWriteFileEventArgs : CBFSConnectEventArgs
    {
        public string FileName { get; set; }
        public IntPtr FileContext { get; set; }
        public long Position { get; set; }
        /// <summary>Holds the bytes to write, from index 0.</summary>
        public byte[] Buffer { get; set; }
        public int BytesToWrite { get; set; }
        public int BytesWritten { get; set; }
    }

    /// <summary>
    /// A new size of a file (truncate or extend).
    /// </summary>
    public class CBFSConnectSetEndOfFileEventArgs : CBFSConnectEventArgs
    {
        public string FileName { get; set; }
        public IntPtr FileContext { get; set; }
        public long EndOfFile { get; set; }
    }

    /// <summary>
    /// New attributes and times of a file or folder: 0 attributes or a null time leaves it unchanged. Times are UTC.
    /// </summary>
    public class CBFSConnectSetFileAttributesEventArgs : CBFSConnectEventArgs
    {
        public string FileName { get; set; }
        public IntPtr FileContext { get; set; }
        public uint Attributes { get; set; }
        public DateTime? CreationTime { get; set; }
        public DateTime? LastAccessTime { get; set; }
        public DateTime? LastWriteTime { get; set; }
    }

    public class CBFSConnectCanFileBeDeletedEventArgs : CBFSConnectEventArgs
    {
        public string FileName { get; set; }
        public IntPtr FileContext { get; set; }
        public bool CanBeDeleted { get; set; }
    }

    public class CBFSConnectDeleteFileEventArgs : CBFSConnectEventArgs
    {
        public string FileName { get; set; }
        public IntPtr FileContext { get; set; }
    }

    public class CBFSConnectRenameOrMoveFileEventArgs : CBFSConnectEventArgs
    {
        public string FileName { get; set; }
        public string NewFileName { get; set; }
        /// <summary>Whether an existing file at <see cref="NewFileName"/> is replaced (else the request fails).</summary>
        public bool ReplaceIfExists { get; set; }
        public IntPtr FileContext { get; set; }
    }
}
