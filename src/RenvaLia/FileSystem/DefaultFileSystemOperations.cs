/*
 * Implements IFileSystemOperations by passing each call straight to System.IO (File, Directory,
 * FileStream) or to the Files and Directories helpers, adding no checks, retries or state of its
 * own. The stream and file methods are virtual so a subclass can replace single operations, while
 * the folder and existence methods are not. INSTANCE is a shared default for callers that need no
 * substitute.
 */
using IxbeRex.Util;
using System.IO;

namespace RenvaLia.FileSystem
{
    public class DefaultFileSystemOperations : IFileSystemOperations
    {
        public static readonly IFileSystemOperations INSTANCE = new DefaultFileSystemOperations();

        public virtual Stream GetFileStream(string path, FileMode mode)
        {
            // A FileStream opened with only a mode uses the framework defaults: write access for
            // Append, read-write for every other mode, and FileShare.Read.
            return new FileStream(path, mode);
        }

        public virtual FileStream OpenRead(string path)
        {
            return File.OpenRead(path);
        }

        public virtual FileStream Open(string path, FileMode fileMode, FileAccess fileAccess, FileShare fileShare)
        {
            return File.Open(path, fileMode, fileAccess, fileShare);
        }

        public virtual void CopyFile(string sourcePath, string destPath, bool overwrite)
        {
            File.Copy(sourcePath, destPath, overwrite);
        }

        public virtual void DeleteFile(string path)
        {
            File.Delete(path);
        }

        public virtual void TryDeleteFile(string path)
        {
            Files.TryDeleteFile(path);
        }

        public void MoveFolder(string sourcePath, string targetPath)
        {
            Directory.Move(sourcePath, targetPath);
        }

        public void DeleteFolderIfPresent(string path)
        {
            RenvaLia.Util.Directories.DeleteIfPresent(path);
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }
    }
}
