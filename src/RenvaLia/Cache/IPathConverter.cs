using IxbeRex.Util;

namespace RenvaLia.Cache
{
    public interface IPathConverter
    {
        /// <summary>
        /// Returns full path for a relative path
        /// </summary>
        /// <param name="relativePath"></param>
        /// <returns></returns>
        string ToFullPathNormalize(string relativePath);

        /// <summary>
        /// Returns full path for a relative path
        /// </summary>
        /// <param name="relativePath"></param>
        /// <returns></returns>
        string ToFullPath(string relativePath);

        /// <summary>
        /// Returns a relative path for a full path
        /// </summary>
        /// <param name="fullPath"></param>
        /// <returns></returns>
        string ToRelativePath(string fullPath);

        /// <summary>
        /// Places the relative path under the mount point instead of under the root directory.
        /// </summary>
        string ToMountDrivePath(string relativePath);

        /// <summary>
        /// This method returns the FileId given the relativePath under the mount point and under the root directory.
        /// </summary>
        Optional<long> ToFileId(string relativePath);
    }
}
