using System;
using System.IO;
using IxbeRex.Exceptions;
using IxbeRex.Util;

namespace RenvaLia.Util
{
    public static class Directories
    {
        /// <summary>
        /// Create a directory at the specified path with a additional parameter to delete and recreate the
        /// directory
        /// </summary>
        public static string Create(string path, bool deleteIfExists)
        {
            // The directory is deleted before creation, so with true any existing contents are
            // lost.
            if (deleteIfExists)
            {
                DeleteIfPresent(path);
            }
            // CreateDirectory does not fail if the directory already exists; it returns the
            // existing one.
            return Directory.CreateDirectory(path).FullName;
        }

        public static string DeleteIfPresentAndCreate(string path, TimeSpan timeout, int delayInMilliseconds = 100)
        {
            // Throws instead of returning false, so creation never happens on top of a directory
            // that outlived the timeout.
            if (!DeleteIfPresentIgnoreFailures(path, timeout, delayInMilliseconds))
            {
                throw new WDDirectoryNotDeletedException($"Directory {path} not deleted");
            }

            return Directory.CreateDirectory(path).FullName;
        }

        public static bool IsPredecessor(string path, string predecessor)
        {
            // An empty or null predecessor counts as an ancestor of every path.
            if (string.IsNullOrEmpty(predecessor))
            {
                return true;
            }

            // A trailing separator leaves an empty file name, so it is dropped: "C:\a\" becomes
            // "C:\a". A root such as "C:\" has no parent and is kept as it is.
            if (Path.GetFileName(predecessor) == "")
            {
                predecessor = Path.GetDirectoryName(predecessor) ?? predecessor;
            }

            string pathStr = path;

            // Only parents are compared, never path itself, so a path is not its own predecessor.
            // For "C:\a\b", "C:\a" and "C:\" match. Case is ignored, but separators are not
            // normalized.
            while (!string.IsNullOrEmpty(pathStr))
            {
                pathStr = Path.GetDirectoryName(pathStr);

                if (predecessor.Equals(pathStr, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// This will quietly delete a directory without any wait.
        /// </summary>
        public static void DeleteIfPresent(string path)
        {
            try
            {
                // The delete is recursive. Only a missing directory is absorbed; other IO errors
                // reach the caller.
                Directory.Delete(path, true);
            }
            catch (DirectoryNotFoundException e)
            {
                // when the directory doesn't exist. We are happy without any action
            }
        }

        /// <summary>
        /// This will delete a directory and wait to confirm deletion with a timeout.
        /// In the event of the path not existing hence considered deleted this will still return true.
        /// This method is not re-attempted.
        /// </summary>
        public static bool DeleteIfPresent(string path, TimeSpan timeout)
        {
            return DeleteIfPresent(path, timeout, false);
        }

        /// <summary>
        /// This will delete a directory and wait to confirm deletion with a timeout.
        /// This will re-attempt delete silently.
        /// In the event of the path not existing hence considered deleted this will still return true.
        /// </summary>
        public static bool DeleteIfPresentIgnoreFailures(string path, TimeSpan timeout, int delayInMilliseconds = 100)
        {
            return DeleteIfPresent(path, timeout, true, delayInMilliseconds);
        }

        private static bool DeleteIfPresent(string path, TimeSpan timeout, bool reAttemptDeleteAndIgnoreFailures, int delayInMilliseconds = 100)
        {
            // With re-attempt on, each delete goes through Functions.RunSafely and is tried again
            // on every poll. Otherwise a single delete runs, and its errors propagate before any
            // waiting.
            if (reAttemptDeleteAndIgnoreFailures)
            {
                Functions.RunSafely(() => DeleteIfPresent(path));
            }
            else
            {
                DeleteIfPresent(path);
            }

            try
            {
                Tasks.Await(() =>
                {
                    if (reAttemptDeleteAndIgnoreFailures)
                    {
                        Functions.RunSafely(() => DeleteIfPresent(path), false);
                    }
                    // The poll ends once the directory is gone, which includes the case where it
                    // never existed.
                    return !Directory.Exists(path) ? Optional.Of(new object()) : Optional.Empty<object>();
                }, timeout, delayInMilliseconds);
                return true;
            }
            catch (TimeoutException e)
            {
                // Only a timeout becomes false; any other exception from the wait propagates.
                return false;
            }
        }
    }
}
