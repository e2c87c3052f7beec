namespace RenvaLia.Cache
{
    /// <summary>
    /// Maps file ids to hard link paths. The one-argument CreateHardLink determines the id itself;
    /// the two-argument form returns the id it was given.
    /// </summary>
    public interface IHardLinkManager
    {
        /// <summary>
        /// This method returns the path of the hard link given the fileId.
        /// </summary>
        string GetHardLinkPath(long fileId);

        /// <summary>
        /// This method first get the fileId then create the file and returns the generated file id
        /// </summary>
        /// <param name="relativePath">The relative path</param>
        /// <returns>The generated file id</returns>
        long CreateHardLink(string relativePath);

        /// <summary>
        /// This method creates the file and returns passed in fileId
        /// If the file already exists, it will reuse the same file
        /// </summary>
        /// <param name="relativePath">The relative path</param>
        /// <returns>The passed in fileId</returns>
        long CreateHardLink(string relativePath, long fileId);

        void Clear();
    }
}
