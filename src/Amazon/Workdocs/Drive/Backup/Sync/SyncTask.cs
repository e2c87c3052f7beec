/*
 * Value-equal key naming a folder and whether its subfolders are included, so SyncTaskManager's
 * dictionary treats equal pairs as one task.
 */
using System.Collections.Generic;

namespace Amazon.Workdocs.Drive.Backup.Sync
{
    class SyncTask
    {
        public readonly string LocalPath;
        public readonly bool IncludeSubDirectories;

        public SyncTask(string localPath, bool includeSubDirectories)
        {
            LocalPath = localPath;
            IncludeSubDirectories = includeSubDirectories;
        }

        public override bool Equals(object obj)
        {
            if (obj is SyncTask other)
            {
                // String == is ordinal and case-sensitive, so paths differing only in case or a
                // trailing separator are separate tasks.
                return LocalPath == other.LocalPath
                    && IncludeSubDirectories == other.IncludeSubDirectories;
            }
            return false;
        }

        public override int GetHashCode()
        {
            var hashCode = -1538017935;
            // Hashes the same two fields Equals compares, so equal tasks share a hash; a null path
            // hashes without throwing.
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.LocalPath);
            hashCode = hashCode * -1521134295 + IncludeSubDirectories.GetHashCode();
            return hashCode;
        }

        public override string ToString()
        {
            return "[LocalPath: " + this.LocalPath + ", includeSubDirectories: " + this.IncludeSubDirectories.ToString() + "]";
        }
    }
}
