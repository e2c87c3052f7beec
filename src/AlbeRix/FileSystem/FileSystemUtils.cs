using System;
using System.Runtime.InteropServices;
using log4net;
using Microsoft.Win32.SafeHandles;

namespace AlbeRix.FileSystem
{
    /// <summary>
    /// The Windows calls behind the drive client's native operations: NTFS file ids, hard links and the shell's
    /// change notifications. Windows only (kernel32, shell32).
    /// </summary>
    public static class FileSystemUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(FileSystemUtils));

        private const uint FILE_SHARE_READ = 0x1;
        private const uint FILE_SHARE_WRITE = 0x2;
        private const uint FILE_SHARE_DELETE = 0x4;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;

        private const int SHCNE_UPDATEITEM = 0x00002000;
        private const uint SHCNF_PATHW = 0x0005;
        private const uint SHCNF_FLUSHNOWAIT = 0x3000;

        [StructLayout(LayoutKind.Sequential)]
        private struct BY_HANDLE_FILE_INFORMATION
        {
            public uint FileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
            public uint VolumeSerialNumber;
            public uint FileSizeHigh;
            public uint FileSizeLow;
            public uint NumberOfLinks;
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle hFile, out BY_HANDLE_FILE_INFORMATION lpFileInformation);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateHardLinkW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CreateHardLinkNative(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotify(int wEventId, uint uFlags, string dwItem1, IntPtr dwItem2);

        /// <summary>
        /// The NTFS file id (file index) of a file or folder: the same for each hard link of a file.
        /// </summary>
        /// <returns>the file id, or -1 when the file can't be opened</returns>
        public static long GetFileId(string fullPath)
        {
            using (SafeFileHandle handle = CreateFile(fullPath, 0, FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE,
                IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero))
            {
                BY_HANDLE_FILE_INFORMATION info;
                if (handle.IsInvalid || !GetFileInformationByHandle(handle, out info))
                {
                    LOG.Warn($"Unable to get the file id of path='{fullPath}' (error {Marshal.GetLastWin32Error()})");
                    return -1;
                }

                return ((long)info.FileIndexHigh << 32) | info.FileIndexLow;
            }
        }

        /// <summary>
        /// Creates a hard link at <paramref name="hardlinkPath"/> to the existing file at <paramref name="fullPath"/>.
        /// </summary>
        /// <returns>whether the link was created</returns>
        public static bool CreateHardLink(string hardlinkPath, string fullPath)
        {
            bool created = CreateHardLinkNative(hardlinkPath, fullPath, IntPtr.Zero);
            if (!created)
            {
                LOG.Warn($"Unable to create the hard link='{hardlinkPath}' of path='{fullPath}' (error {Marshal.GetLastWin32Error()})");
            }
            return created;
        }

        /// <summary>
        /// Tells the shell (Explorer) that a file or folder of the drive changed, so that it shows it again
        /// (overlay icon, size, dates). It does not look at the path itself: the path is on the drive, and a look
        /// would be one more request to the drive.
        /// </summary>
        public static void FileOrFolderUpdated(string path)
        {
            SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW | SHCNF_FLUSHNOWAIT, path, IntPtr.Zero);
        }
    }
}
