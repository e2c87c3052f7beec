using System.IO;

namespace RenvaLia.FileSystem
{
    /// <summary>
    /// The local file system's operations that the drive uses.
    /// </summary>
    public interface IFileSystemOperations
    {
        Stream GetFileStream(string path, FileMode mode);

        FileStream OpenRead(string path);

        FileStream Open(string path, FileMode fileMode, FileAccess fileAccess, FileShare fileShare);

        void CopyFile(string sourcePath, string destPath, bool overwrite);

        void DeleteFile(string path);

        void TryDeleteFile(string path);

        void MoveFolder(string sourcePath, string targetPath);

        void DeleteFolderIfPresent(string path);

        bool FileExists(string path);

        bool DirectoryExists(string path);
    }
}
