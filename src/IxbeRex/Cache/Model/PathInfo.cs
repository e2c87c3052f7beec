/*
 * Immutable value describing one file or directory under a cache root: relative path, size,
 * directory flag, three timestamps stored as tick counts, and file attributes. All fields are
 * readonly and set once by the constructor, so a copy cannot change after it is made.
 */
using System.IO;

namespace IxbeRex.Cache.Model
{
    public struct PathInfo
    {
        public readonly string RelativePath;
        public readonly long Size;
        public readonly bool IsDirectory;
        public readonly long TicksSinceCreated;
        public readonly long TicksSinceLastModified;
        public readonly long TicksSinceLastAccessed;
        public readonly FileAttributes Attributes;

        /// <summary>
        /// Values are stored exactly as passed; the constructor does not check or convert them.
        /// </summary>
        public PathInfo(string relativePath, long size, bool isDirectory,
            long ticksSinceCreated, long ticksSinceLastModified, long ticksSinceLastAccessed, FileAttributes attributes)
        {
            RelativePath = relativePath;
            Size = size;
            IsDirectory = isDirectory;
            TicksSinceCreated = ticksSinceCreated;
            TicksSinceLastModified = ticksSinceLastModified;
            TicksSinceLastAccessed = ticksSinceLastAccessed;
            Attributes = attributes;
        }

        public override string ToString()
        {
            // Only size, the directory flag and the creation and modification ticks appear; the
            // relative path, access ticks and attributes are left out.
            return string.Format("[Size='{0}', IsDirectory='{1}, CreationTime='{2}, LastModifiedTime='{3}]",
                Size,
                IsDirectory,
                TicksSinceCreated,
                TicksSinceLastModified);
        }

    }
}
