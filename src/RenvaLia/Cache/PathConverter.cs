/*
 * Maps relative paths to full paths under a root directory by plain string concatenation, and maps
 * back by removing that prefix. It builds paths under a mount point the same way and looks up a
 * native file id for a relative path.
 */
using System;

using RenvaLia.Cache.Exceptions;
using RenvaLia.Util;

 using IxbeRex.Cache;
 using IxbeRex.Native;
 using IxbeRex.Util;

using Paths = RenvaLia.Util.Paths;

namespace RenvaLia.Cache
{
    public class PathConverter : IPathConverter
    {
        private readonly string mountPoint;
        private readonly string rootDirectory;
        private readonly INativeOperations nativeOperations;

        public PathConverter(string mountPoint, string rootDirectory, INativeOperations nativeOperations)
        {
            this.mountPoint = mountPoint;
            this.rootDirectory = rootDirectory;
            this.nativeOperations = nativeOperations;
        }

        public string ToFullPathNormalize(string relativePath)
        {
            return Paths.Normalize(ToFullPath(relativePath));
        }

        public string ToFullPath(string relativePath)
        {
            // No separator is inserted: root C:\Root plus \a.txt gives C:\Root\a.txt.
            return rootDirectory + relativePath;
        }

        public string ToRelativePath(string fullPath)
        {
            int index = fullPath.IndexOf(rootDirectory, StringComparison.Ordinal);
            // The match is ordinal and case-sensitive, and the root must begin the full path, so
            // C:\Root\a becomes \a while c:\root\a throws.
            if (index != 0)
            {
                throw new PathNotRelativizedException("Unable to relativize " + fullPath);
            }
            return fullPath.Substring(index + rootDirectory.Length);
        }

        public string ToMountDrivePath(string relativePath)
        {
            return this.mountPoint + relativePath;
        }

        /// <summary>
        /// Returns the Optional produced by Functions.RunSafely around the native lookup of the
        /// full path.
        /// </summary>
        public Optional<long> ToFileId(string relativePath)
        {
            return Functions.RunSafely(() => this.nativeOperations.GetFileId(ToFullPath(relativePath)), true);
        }
    }
}
