/*
 * Archives log files as gzip and caps the total size of those archives. TryArchive picks matching
 * files that are not yet ".gz", oldest first, deletes empty ones and compresses the rest through
 * CompressFile, which removes each source file only after its archive is written. TryLogCleanup
 * then gathers matching ".gz" files from a folder and an optional second folder, sorts them oldest
 * first and deletes from the front until the total fits the limit.
 */
using IxbeRex.Util;
using log4net;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace IxbeRex.Logs
{
    public static class LogsUtility
    {
        public static readonly long ONE_MB = 1024 * 1024;
        public const string GZ_SUFFIX = ".gz";

        private static readonly ILog LOG = LogManager.GetLogger(typeof(LogsUtility));

        public static void TryArchive(string logsFolder, Func<FileInfo, bool> fileSelectorPredicate, bool addTimeStamp = false)
        {
            var di = new DirectoryInfo(logsFolder);
            if (!di.Exists)
                return;

            // Skipping ".gz" names keeps files that are already archived from being compressed a
            // second time.
            var files = di.GetFiles()
                          .Where(fileSelectorPredicate)
                          .Where(fi => !fi.Name.EndsWith(LogsUtility.GZ_SUFFIX, StringComparison.Ordinal))
                          .OrderBy(fi => fi.LastWriteTime)
                          .ToArray();
            foreach (var file in files)
            {
                try
                {
                    // A zero-length file has nothing to keep, so it is deleted rather than turned
                    // into an empty archive.
                    if (file.Length == 0)
                    {
                        LOG.Debug("Will delete empty log file instead of archiving it, path='" + file.FullName + "'");
                        file.Delete();
                    }
                    else
                    {
                        CompressFile(file, addTimeStamp);
                    }
                }
                catch (Exception ex)
                {
                    // If anything goes wrong, don't delete the logfile so we don't lose logs
                    LOG.Error("Could not compress " + file.FullName + ", " + ex);
                }
            }
        }

        /// <summary>
        /// Only ".gz" files are counted or deleted, so log files that are still uncompressed never
        /// count toward the limit.
        /// </summary>
        public static void TryLogCleanup(string logsFolder, Optional<string> sentLogsFolder, int retentionSizeMaxMB, Func<FileInfo, bool> fileSelectorPredicate)
        {
            // Cleanup ignores anything less than 0, because that disables log cleanup
            if (retentionSizeMaxMB < 0)
            {
                return;
            }
            var di = new DirectoryInfo(logsFolder);
            var filesInfo = di.GetFiles()
              .Where(fileSelectorPredicate)
              .Where(fi => fi.Name.EndsWith(LogsUtility.GZ_SUFFIX, StringComparison.Ordinal))
              .OrderBy(fi => fi.LastWriteTimeUtc).ToList();

            sentLogsFolder.IfPresent(folderPath =>
            {
                DirectoryInfo sentFilesDir = new DirectoryInfo(folderPath);
                if (sentFilesDir.Exists)
                {
                    filesInfo.AddRange(sentFilesDir.GetFiles().Where(fileSelectorPredicate)
                              .Where(fi => fi.Name.EndsWith(LogsUtility.GZ_SUFFIX, StringComparison.Ordinal)));
                    // The list is sorted again after the merge so that deletion goes oldest first
                    // across both folders, not folder by folder.
                    filesInfo = filesInfo.OrderBy(fi => fi.LastWriteTimeUtc).ToList();
                }
            });

            var folderSize = filesInfo.Sum(fi => fi.Length);
            // The int is multiplied by a long, so the product is computed as a long: 5 MB gives 5
            // * 1,048,576 = 5,242,880 bytes.
            long maxAllowedSize = retentionSizeMaxMB * ONE_MB;
            if (folderSize > maxAllowedSize)
            {
                // Example: archives of 3, 4 and 2 MB, oldest first, with a 5 MB limit and a 9 MB
                // total: deleting the 3 MB file leaves 6, deleting the 4 MB file leaves 2, and the
                // loop stops there.
                foreach (var file in filesInfo)
                {
                    if (folderSize <= maxAllowedSize)
                    {
                        return;
                    }

                    folderSize -= file.Length;
                    file.Delete();
                }
            }
        }

        private static void CompressFile(FileInfo file, bool addTimeStamp = false)
        {
            string filePath = file.FullName;

            if (addTimeStamp) // Add a time stamp. Useful for files that don't increment with time
            {
                string fileFolder = Path.GetDirectoryName(filePath);
                string fileName = Path.GetFileNameWithoutExtension(filePath);
                string extension = Path.GetExtension(filePath);
                // Example: "app.log" becomes "app_<yyyyMMddHH>.log", taken from the file's UTC
                // creation hour, before ".gz" is appended.
                string strHour = file.CreationTimeUtc.ToString("yyyyMMddHH");
                filePath = Path.Combine(fileFolder, fileName + "_" + strHour + extension);
            }
            string compressedPath = Files.GetNextAvailableFilePath(filePath + GZ_SUFFIX);
            FileStream compressedStream = null;
            try
            {
                using (var fileStream = file.OpenRead())
                {
                    compressedStream = File.Create(compressedPath);
                    using (var archiveStream = new GZipStream(compressedStream, CompressionMode.Compress))
                    {
                        // Once the GZipStream wraps it, the file stream is closed when the
                        // GZipStream is disposed, so the variable is cleared; the finally block
                        // then closes it only when the GZipStream constructor threw.
                        compressedStream = null;
                        fileStream.CopyTo(archiveStream);
                    }
                }
            }
            finally
            {
                compressedStream?.Dispose();
            }

            // This is reached only when compression did not throw; on an exception the original
            // file stays, and TryArchive logs the error.
            file.Delete();
        }
    }
}
