/*
 * Gathers logs into a fresh staging directory through the ILogArchiver, zips that directory into a
 * GUID-named file under the system temp path, and hands the zip to the ILogUploader.
 * UploadIncidenceLogs collects only the kinds of logs its feature flags allow and returns empty
 * when nothing was gathered. After a successful upload it records metrics, moves the uploaded
 * incidence logs into the sent folder and deletes the crash files it copied. UploadLogs collects
 * every kind of log plus caller-supplied attachments and always uploads. Both methods delete the
 * zip and the staging directory in finally blocks, so cleanup runs whether the upload succeeds or
 * throws.
 */
using IxbeRex;
using IxbeRex.Metrics;
using IxbeRex.Util;
using RenvaLia.FeatureManager;
using RenvaLia.Util;
using Directories = RenvaLia.Util.Directories;
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using FeatureFetcher = RenvaLia.FeatureManager.FeatureFetcher;

namespace RenvaLia.Logs
{
    public class BaseLogsUploadOrchestrator : ILogsUploadOrchestrator
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(BaseLogsUploadOrchestrator));
        /// <summary>
        /// Metric names counted after a successful incidence upload; the diagnostic one is
        /// incremented by the number of crash files copied, not by one.
        /// </summary>
        internal const string INCIDENCE_LOG_METRIC_PREFIX = "IncidenceLogs";
        internal const string DIAGNOSTIC_LOG_METRIC_PREFIX = "DiagnosticLogs";
        /// <summary>
        /// Upload prefixes are chosen by which kinds of logs were gathered; see the selection in
        /// UploadIncidenceLogs.
        /// </summary>
        internal const string DIAGNOSTIC_LOG_UPLOAD_PREFIX = "DL_";
        internal const string INCIDENCE_LOG_UPLOAD_PREFIX = "INCIDENCE_";
        internal const string BOTH_LOG_UPLOAD_PREFIX = "BOTH_INCIDENCE_AND_DL_";

        private const string ZIP_FILE_EXTENSION = "zip";
        /// <summary>
        /// Compared against IOException.HResult so that only this single error code is matched by
        /// the compression retry predicate.
        /// </summary>
        private const int WINERROR_SHARING_VIOLATION = unchecked((int)0x80070020);
        private const int MAX_COMPRESSION_RETRIES = 3;

        private readonly FeatureManager.IFeatureManager featureManager;
        private readonly ILogUploader logUploader;
        private readonly LogArchivePaths logArchivePaths;
        private readonly ILogArchiver logArchiver;

        /// <summary>
        /// Compression in both upload methods runs through this strategy; its predicate accepts
        /// only IOExceptions whose HResult equals WINERROR_SHARING_VIOLATION.
        /// </summary>
        private readonly RetryStrategy COMPRESS_RETRY_STRATEGY = new RetryStrategy(
            e => e is IOException && (e as IOException).HResult == WINERROR_SHARING_VIOLATION, MAX_COMPRESSION_RETRIES, 500);

        public BaseLogsUploadOrchestrator(FeatureManager.IFeatureManager featureManager, ILogUploader logUploader, LogArchivePaths logArchivePaths, ILogArchiver logArchiver)
        {
            this.featureManager = featureManager;
            this.logUploader = logUploader;
            this.logArchivePaths = logArchivePaths;
            this.logArchiver = logArchiver;
        }

        // Returns last successful log upload guid
        public Optional<string> UploadIncidenceLogs(string message, MetricsReport metricsReport)
        {
            // Staging directory will be deleted at the end of upload incidence logs
            string stagingName = logArchiver.CreateStagingDirectory();

            // Everything below sits inside this try so the staging directory is removed even on
            // the early empty return, or when compression or upload throws.
            try
            {
                logArchiver.SaveMessage(stagingName, message);
                bool incidenceLogsExists = false;
                // Each kind of log is copied only when its feature is enabled; with a feature off
                // its flag stays false.
                if (featureManager.IsFeatureEnabled(FeatureFetcher.FeatureName.UploadIncidenceLogs))
                {
                    incidenceLogsExists = logArchiver.SaveIncidenceLogs(stagingName);
                }

                bool diagnosticLogsExists = false;
                // Left null unless the crash-log feature is enabled; it is read only when
                // diagnosticLogsExists is true, which can only be set inside that same branch.
                ISet<string> copiedCrashFilePaths = null;
                if (featureManager.IsFeatureEnabled(FeatureFetcher.FeatureName.UploadDiagnosticCrashLogsOnStartup))
                {
                    diagnosticLogsExists = logArchiver.SaveCrashLog(stagingName, out copiedCrashFilePaths);
                }

                if (!incidenceLogsExists && !diagnosticLogsExists)
                {
                    // no logs to upload
                    return Optional.Empty<string>();
                }

                // The GUID both names the temp zip and is the returned value, e.g. GUID g gives
                // the file g.zip in the temp folder.
                string guid = Helpers.NewGuid();
                string destinationZipFilePath = Path.Combine(Path.GetTempPath(), Path.ChangeExtension(guid, ZIP_FILE_EXTENSION));

                try
                {
                    COMPRESS_RETRY_STRATEGY.Call(() => {
                        logArchiver.CompressLogsToTempFolder(stagingName, destinationZipFilePath);
                    });

                    // Both kinds present gives BOTH_INCIDENCE_AND_DL_, incidence only gives
                    // INCIDENCE_, crash logs only gives DL_; the case with neither already
                    // returned above.
                    string logUploadPrefix = incidenceLogsExists && diagnosticLogsExists ? BOTH_LOG_UPLOAD_PREFIX :
                        incidenceLogsExists ? INCIDENCE_LOG_UPLOAD_PREFIX : DIAGNOSTIC_LOG_UPLOAD_PREFIX;
                    logUploader.Upload(destinationZipFilePath, logUploadPrefix);
                    LOG.Info("Incidence logs uploaded with guid: " + guid);

                    // The steps below run only when Upload returned without throwing, so after a
                    // failed upload the source incidence logs and crash files stay in place for a
                    // later attempt.
                    if (incidenceLogsExists)
                    {
                        metricsReport.AddCount(INCIDENCE_LOG_METRIC_PREFIX);
                        // Re-expands the same pattern used when staging; listing runs through
                        // RunSafely and the move into SentLogPath happens only when it yields a
                        // value.
                        string incidenceLogsPattern = Path.Combine(logArchivePaths.ClientLogPath, LogArchiver.INCIDENCE_LOG_UPLOAD_PATTERN);
                        Functions.RunSafely(() => Files
                                .GetFileNamesFromPathPattern(incidenceLogsPattern), true)
                                .IfPresent(logs => {
                                    Files.TryMoveFiles(logs, Directories.Create(logArchivePaths.SentLogPath, false), false);
                                }
                            );
                    }

                    if (diagnosticLogsExists)
                    {
                        // Counts one per crash file actually copied to staging, then deletes
                        // exactly those source files.
                        metricsReport.AddCount(DIAGNOSTIC_LOG_METRIC_PREFIX, copiedCrashFilePaths.Count);
                        Files.TryDeleteFiles(copiedCrashFilePaths);
                    }

                    return Optional.Of(guid);
                }
                finally
                {
                    // Runs after both success and failure, so the zip does not remain in the temp
                    // folder.
                    Files.TryDeleteFile(destinationZipFilePath);
                }
            }
            finally
            {
                // DeleteStagingDirectory removes the whole staging root, not just the folder named
                // by stagingName.
                logArchiver.DeleteStagingDirectory();
            }

        }


        /// <summary>
        /// Uploads logs without polluting it with current log files
        /// </summary>
        public string UploadLogs(string message, List<string> fileList)
        {
            // Save all logs to staging folder
            string stagingName = logArchiver.CreateStagingDirectory();

            // Unlike UploadIncidenceLogs there are no feature checks and no early return: a zip is
            // uploaded even if every Save call found nothing, in which case it holds only the
            // message file.
            try
            {
                logArchiver.SaveMessage(stagingName, message);
                logArchiver.SaveClientLog(stagingName);
                logArchiver.SaveUpdateServiceLog(stagingName);
                logArchiver.SaveInstallationLog(stagingName);
                // Crash files are copied but the returned set is discarded, so unlike
                // UploadIncidenceLogs the crash files are not deleted afterwards.
                logArchiver.SaveCrashLog(stagingName, out ISet<string> _);

                foreach (string filePath in fileList)
                {
                    // AttachFile skips paths that do not exist and renames duplicates inside the
                    // attachments folder.
                    logArchiver.AttachFile(stagingName, filePath);
                }

                // Only compress during upload
                string guid = Helpers.NewGuid();
                string destinationZipFilePath = Path.Combine(Path.GetTempPath(), Path.ChangeExtension(guid, ZIP_FILE_EXTENSION));

                try
                {
                    COMPRESS_RETRY_STRATEGY.Call(() => {
                        logArchiver.CompressLogsToTempFolder(stagingName, destinationZipFilePath);
                    });

                    // Uploaded with an empty prefix, unlike the typed prefixes used for incidence
                    // uploads.
                    logUploader.Upload(destinationZipFilePath, "");
                }
                finally
                {
                    Files.TryDeleteFile(destinationZipFilePath);
                }

                // Reached only if compression and upload succeeded; an exception propagates after
                // both finally blocks have cleaned up.
                LOG.Info("Logs upload with guid: " + guid);
                return guid;
            }
            finally
            {
                logArchiver.DeleteStagingDirectory();
            }
        }
    }
}
