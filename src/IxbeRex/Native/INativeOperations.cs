using IxbeRex.Util;

namespace IxbeRex.Native
{
    /// <summary>
    /// A -1 from GetFileId is a sentinel, so check for it before using the value as an id.
    /// CreateHardLink takes the new link's path first and the existing file second, and swapping
    /// them targets the wrong file. A true from IsPortAvailable only holds at the moment of the
    /// check, since another process may take the port before it is bound.
    /// </summary>
    public interface INativeOperations
    {
        /// <summary>
        /// Method to get file id given the full path.
        /// </summary>
        /// <param name="fullPath">item path</param>
        /// <returns>file id or -1</returns>
        long GetFileId(string fullPath);

        /// <summary>
        /// Method to create a hard link for a given file.
        /// </summary>
        /// <param name="hardlinkPath">path where hardLink needs to be created.</param>
        /// <param name="fullPath">full file path</param>
        void CreateHardLink(string hardlinkPath, string fullPath);

        /// <summary>
        /// Notify OS that a file or folder is updated.
        /// </summary>
        /// <param name="mountPath">File or folder path to be updated.</param>
        void FileOrFolderUpdated(string mountPath);

        /// <summary>
        /// Given a folder path, return all the file names and sub-folder names. Notify OS to evaluate its state.
        /// </summary>
        /// <param name="folderMountPath">Folder path to be revalidated.</param>
        void InvalidateFolderPath(string folderMountPath);

        /// <summary>
        /// Method to check if a given process is user process or native process.
        ///  <param name="processName">A optional string containing process path</param>
        /// </summary>
        /// <returns>True if given process is user process, false otherwise.</returns>
        bool IsUserProcess(Optional<string> processName);

        /// <summary>
        /// Method to check if preview should be disabled for a given process.
        /// </summary>
        /// <param name="processName">A optional string containing process path</param>
        /// <returns>True if preview should be disabled for the given process, false otherwise</returns>
        bool ShouldDisablePreview(Optional<string> processName);

        /// <summary>
        /// Check's whether the given port is currently available
        /// </summary>
        /// <param name="port">Port number</param>
        /// <returns>Boolean</returns>
        bool IsPortAvailable(int port);
    }
}
