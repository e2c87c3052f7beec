using System;
using System.IO;

namespace RenvaLia.Util
{
    /// <summary>
    /// Utility class that contains miscellaneous generic functions to work on file paths.
    /// </summary>
    public static class Paths
    {
        /// <summary>
        /// Remove trailing slashes from a path
        /// </summary>
        public static string Normalize(string path)
        {
            // "C:\a\\" becomes "C:\a". A bare root loses its separator too, so "C:\" becomes "C:".
            return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Returns the next available unique candidate file based on a base file path.
        /// </summary>
        /// <param name="basePath">The base file path</param>
        public static string GetNextAvailablePath(string basePath)
        {
            string pattern;
            return GetNextAvailablePath(basePath, out pattern);
        }

        /// <summary>
        /// Returns the next available unique candidate file based on a base file path.
        /// Also returns a pattern that can be used for recognizing similar files.
        /// </summary>
        /// <param name="basePath">The base file path</param>
        /// <param name="pattern">The file search pattern for recognizing similar</param>
        public static string GetNextAvailablePath(string basePath, out string pattern)
        {
            var dir = Path.GetDirectoryName(basePath);
            var filenameWithoutExtension = Path.GetFileNameWithoutExtension(basePath);
            var extension = Path.GetExtension(basePath);
            // Numbering starts at 1. A base path that is free is returned unchanged.
            var i = 1;

            // Files and directories both count as taken. If "d\report.txt" exists, the loop tries
            // "d\report(1).txt", then "report(2).txt", and so on, with no upper bound.
            while (File.Exists(basePath) || Directory.Exists(basePath))
            {
                var candidateName = CreateCandidateName(filenameWithoutExtension, extension, i.ToString());
                basePath = Path.Combine(dir, candidateName);
                i++;
            }

            // The pattern is set even when the loop did not run. For "report.txt" it is
            // "report(*).txt", which does not match the unnumbered base name.
            pattern = CreateCandidateName(filenameWithoutExtension, extension, "*");
            return basePath;
        }

        /// <summary>
        /// Creates a file name given the root name, extension, and a numeric index
        /// </summary>
        private static string CreateCandidateName(
            string filenameWithoutExtension, string extension, string index)
        {
            return filenameWithoutExtension + "(" + index + ")" + extension;
        }
    }
}
