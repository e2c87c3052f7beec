/*
 * Immutable struct for one path entry that holds its relative path, size, directory flag, and two
 * tick counts as raw longs.
 */
using System;

namespace RenvaLia.Cache.Model
{
    public struct PathInfo
    {
        /// <summary>
        /// "Test/foo.txt"
        /// </summary>
        public readonly string RelativePath;

        public readonly long Size;
        public readonly bool IsDirectory;

        public readonly long TicksSinceCreated;
        public readonly long TicksSinceLastModified;

        public PathInfo(string relativePath, long size, bool isDirectory, long ticksSinceCreated, long ticksSinceLastModified)
        {
            this.RelativePath = relativePath;
            this.Size = size;
            this.IsDirectory = isDirectory;
            this.TicksSinceCreated = ticksSinceCreated;
            this.TicksSinceLastModified = ticksSinceLastModified;
        }

        public override string ToString()
        {
            // RelativePath is left out of this text, and the tick counts print as plain numbers
            // under the CreationTime and LastModifiedTime labels.
            return String.Format("[Size='{0}', IsDirectory='{1}, CreationTime='{2}, LastModifiedTime='{3}]",
                this.Size, this.IsDirectory, this.TicksSinceCreated, this.TicksSinceLastModified);
        }
    }
}
