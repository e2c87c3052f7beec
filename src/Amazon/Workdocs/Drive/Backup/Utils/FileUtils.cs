/*
 * Holds two file helpers. One reports whether an extension is on the configured blacklist; the
 * other makes sure a file path's parent directory exists before the file is written.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Amazon.Workdocs.Drive.Backup.Config;
using log4net;

namespace Amazon.Workdocs.Drive.Backup.Utils
{
    using Directory = System.IO.Directory;

    public static class FileUtils
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FileUtils));

        public static bool CheckFileTypeExclusions(string extension)
        {
            // The extension is lowercased before the lookup, so ".PDF" matches a blacklist entry
            // ".pdf"; true means the type is excluded.
            if (ConfigHolder.GetConfig().FileTypeBlackList.Contains(extension.ToLower()))
                return true;

            return false;
        }
        public static void CreateDirectory(string filePath)
        {
            FileInfo file = new FileInfo(filePath);

            // The argument is a file path; only its parent directory is created, and only if it is
            // missing.
            string directory = file.Directory.ToString();
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
        }
    }
}
