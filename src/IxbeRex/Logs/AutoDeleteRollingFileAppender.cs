/*
 * Extends log4net's rolling file appender so that each time it opens a log file, a background task
 * gzips log files whose names start with the appender's base file name (in the log folder and its
 * "sent" subfolder), then trims the oldest archives to a size limit. The archive and cleanup steps
 * are passed to Functions.Dedupe with the lock object shared by every open of one appender. Both
 * steps go through Functions.RunSafely and run in order, archiving before cleanup, so newly made
 * archives are counted in the size total.
 */
using log4net;
using System;
using System.IO;
using log4net.Appender;
using IxbeRex.Util;
using System.Threading.Tasks;

namespace IxbeRex.Logs
{
    public class AutoDeleteRollingFileAppender : RollingFileAppender
    {
        public static readonly long ONE_MB = 1024 * 1024;

        private object archiveTaskLock = new object();

        /// <summary>
        /// Size limit in MB handed to LogsUtility.TryLogCleanup: a negative value turns cleanup
        /// off, while the int default of 0 makes cleanup delete every matching archive.
        /// </summary>
        public int RetentionSizeMaxMB { get; set; }

        /// <summary>
        /// Calls log4net's AdjustFileBeforeAppend on demand, which can roll the file and so reach
        /// SafeOpenFile and its archive task.
        /// </summary>
        public void ForceRoll()
        {
            Functions.RunSafely(AdjustFileBeforeAppend, Optional.Empty<string>());
        }

        protected override void SafeOpenFile(string fileName, bool append)
        {            
            // The base call runs first so that this.File names the newly opened file before the
            // background task reads it.
            base.SafeOpenFile(fileName, append);

            // Asynchronous archive + log cleanup(because the process can has a huge number of log files)
            Task.Run(() =>
            {
                Functions.Dedupe(archiveTaskLock, () =>
                {
                    Functions.RunSafely(this.tryArchive, Optional.Of("AutoDeleteRollingFileAppender.SafeOpenFile->Archive"), true);
                    Functions.RunSafely(this.tryLogCleanup, Optional.Of("AutoDeleteRollingFileAppender.SafeOpenFile->LogCleanup"), true);
                });
            });
        }

        /// <summary>
        /// For a File of "logs/app.log" the prefixes are "app_" for rolled files and "app." for the
        /// current file; the current file gets a timestamp because its name stays the same.
        /// </summary>
        public void tryArchive()
        {
            ArchiveFiles("_", false); // Archive rolled up files
            ArchiveFiles(".", true); // Archive current logging file
        }

        private void ArchiveFiles(string sufix, bool addTimeStamp)
        {
            // Ordinal StartsWith on the bare file name means "app_" also matches "app_old.log" or
            // any other file sharing that prefix.
            string prefix = Path.GetFileNameWithoutExtension(this.File) + sufix;
            string fileFolder = Path.GetDirectoryName(this.File);

            LogsUtility.TryArchive(fileFolder, (fi) => fi.Name.StartsWith(prefix, StringComparison.Ordinal), addTimeStamp);
            LogsUtility.TryArchive(Path.Combine(fileFolder, "sent"), (fi) => fi.Name.StartsWith(prefix, StringComparison.Ordinal), addTimeStamp);
        }

        public void tryLogCleanup()
        {
            string logsFolder = Path.GetDirectoryName(this.File);
            string sentLogsFolder = Path.Combine(logsFolder, "sent");

            // Only the "_" prefix is used because archives of the current file are renamed to
            // "app_<yyyyMMddHH>.log.gz", so they fall under it as well.
            string prefix = Path.GetFileNameWithoutExtension(this.File) + "_";
            LogsUtility.TryLogCleanup(logsFolder, Optional.Of(sentLogsFolder), this.RetentionSizeMaxMB, (fi) => fi.Name.StartsWith(prefix, StringComparison.Ordinal));
        }
    }
}
