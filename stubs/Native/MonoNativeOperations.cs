// Stand-in for the host's native operations (see README, stubs/): what WinClientNativeOperations does with Windows calls, done with Mono.Posix.
using System;
using System.Net;
using System.Net.Sockets;
using IxbeRex.Util;
using log4net;
using Mono.Unix;

namespace IxbeRex.Native
{
    /// <summary>
    /// The native operations for runs here: the file id is the inode (the same for each hard link of a file), a
    /// hard link is link(2); the shell notifications are logged, as there is no shell to tell.
    /// </summary>
    public class MonoNativeOperations : INativeOperations
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MonoNativeOperations));

        private readonly Func<Optional<string>, bool> isUserProcess;

        /// <param name="isUserProcess">decides whether a process is the user's (e.g. Explorer); by default every one is</param>
        public MonoNativeOperations(Func<Optional<string>, bool> isUserProcess = null)
        {
            this.isUserProcess = isUserProcess ?? (processName => true);
        }

        /// <returns>the inode of the file or folder, or -1 when it can't be read</returns>
        public long GetFileId(string fullPath)
        {
            try
            {
                return UnixFileSystemInfo.GetFileSystemEntry(fullPath).Inode;
            }
            catch (Exception e)
            {
                LOG.Warn($"Unable to get the file id of path='{fullPath}'", e);
                return -1;
            }
        }

        public void CreateHardLink(string hardlinkPath, string fullPath)
        {
            try
            {
                new UnixFileInfo(fullPath).CreateLink(hardlinkPath);
            }
            catch (Exception e)
            {
                LOG.Warn($"Unable to create the hard link='{hardlinkPath}' of path='{fullPath}'", e);
            }
        }

        public void FileOrFolderUpdated(string mountPath)
        {
            LOG.Debug($"File or folder updated: '{mountPath}'");
        }

        public void InvalidateFolderPath(string folderMountPath)
        {
            LOG.Debug($"Folder invalidated: '{folderMountPath}'");
        }

        public bool IsUserProcess(Optional<string> processName)
        {
            return isUserProcess(processName);
        }

        public bool ShouldDisablePreview(Optional<string> processName)
        {
            return false;
        }

        public bool IsPortAvailable(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
