/*
 * Preserves a cached file's content by moving or copying its hard link into a recovery folder,
 * then hands the cached path to the garbage collector for immediate eviction. RecoverLocalFile can
 * skip recovery for temporary names that match a decider or when no hard link exists, and on every
 * path that returns normally it calls CollectWithoutDelay. RecoverAllLocalOnlyFiles instead copies
 * the cached files themselves for each metadata entry in LOCAL state and evicts nothing. Both
 * choose their target through GetNextAvailableFilePath, which mirrors the relative folder under
 * the recovery directory and adds a numbered suffix when names clash.
 */
using RenvaLia.Cache.Model;
using RenvaLia.FeatureManager;
using RenvaLia.FeatureManager.FeatureFetcher;
using RenvaLia.Reference;
using RenvaLia.StorageProvider.WorkDocs.Util;
using IxbeRex.Exceptions;
using IxbeRex.Metrics;
using IxbeRex.Util;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace RenvaLia.Cache
{
    public class FileRecoverManager : IFileRecoverManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(FileRecoverManager));
        /// <summary>
        /// Matches names that start with a tilde and end in .pst.tmp, ignoring case; for example
        /// "~Mail.PST.TMP" matches but "Mail.pst.tmp" does not.
        /// </summary>
        internal static readonly Regex PST_TMP_PATTERN = new Regex("^~.*\\.pst\\.tmp$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Each decider receives only the file name, not its folder. A true result from any decider
        /// skips recovery when the DoNotRecoverTmpFiles feature is on.
        /// </summary>
        internal static readonly List<Func<string, bool>> DONT_RECOVER_DECIDERS = new List<Func<string, bool>>
        {
            (name) => PST_TMP_PATTERN.IsMatch(name)
        };

        /// <summary>
        /// The report is created under RECOVER_FILES_METHOD, and per-call keys take the form
        /// "&lt;reason&gt;.Recovered" and "&lt;reason&gt;.Cause".
        /// </summary>
        internal static readonly string RECOVER_FILES_METHOD = "FileRecovery";
        internal static readonly string FILE_RECOVERED_METRIC = "Recovered";
        internal static readonly string FILE_RECOVERED_CAUSE = "Cause";

        private readonly IHardLinkManager hardLinkManager;
        private readonly string recoveredFilesDirectory;
        private readonly GarbageCollector garbageCollector;
        private readonly IMetadataManager metadataManager;
        private readonly IPathConverter pathConverter;
        private readonly IFeatureManager featureManager;
        private readonly IMetricsReporter metricsReporter;
        /// <summary>
        /// Highest numbered suffix GetNextAvailableFilePath counts up to before it throws
        /// MaxRecoveredCopiesExceededException.
        /// </summary>
        private static readonly int MAX_RECOVERED_COPIES = 999;

        public FileRecoverManager(
            IHardLinkManager hardLinkManager, 
            string recoveredFilesDirectory,
            GarbageCollector garbageCollector,
            IMetadataManager metadataManager,
            IPathConverter pathConverter,
            IFeatureManager featureManager,
            IMetricsReporter metricsReporter,
            bool? longPathSupported)
        {
            // Every dependency is required, so a null one or an empty recovery directory fails
            // construction here.
            this.hardLinkManager = Objects.RequireNonNull(hardLinkManager);
            this.recoveredFilesDirectory = Objects.RequireNonEmpty(recoveredFilesDirectory);
            this.garbageCollector = Objects.RequireNonNull(garbageCollector);
            this.metadataManager = Objects.RequireNonNull(metadataManager);
            this.pathConverter = Objects.RequireNonNull(pathConverter);
            this.featureManager = Objects.RequireNonNull(featureManager);
            this.metricsReporter = Objects.RequireNonNull(metricsReporter);

            // Only an explicit true adds the \\?\ prefix, the Windows marker for extended-length
            // paths; null and false keep the directory as given.
            if (longPathSupported == true)
            {
                this.recoveredFilesDirectory = "\\\\?\\" + Objects.RequireNonEmpty(recoveredFilesDirectory);
                return;
            }

            this.recoveredFilesDirectory = Objects.RequireNonEmpty(recoveredFilesDirectory);
        }

        public bool RecoverLocalFile(string relativePath, long fileId, RecoveryReason recoveryReason, Optional<object> failureReason)
        {
           // With no prefix, the recovered copy lands directly under the recovery directory and
           // mirrors the file's relative folder.
           return  RecoverLocalFile(relativePath, fileId, Optional.Empty<string>(), recoveryReason, failureReason);
        }

        public bool RecoverLocalFile(string relativePath, long fileId, Optional<string> recoveredDirectoryPrefix, RecoveryReason recoveryReason, Optional<object> failureReason)
        {
            // One report collects every outcome of this call: skip counts, the failure cause and
            // the timed recovery.
            MetricsReport report = metricsReporter.CreateReport(RECOVER_FILES_METHOD);
            bool fileRecovered = false;

            // The feature check comes first, so with the feature off, temporary files are
            // recovered like any other. A skipped file is still collected at once, so its cached
            // copy is not kept.
            if (featureManager.IsFeatureEnabled(FeatureName.DoNotRecoverTmpFiles) && DONT_RECOVER_DECIDERS.Any(decider => decider.Invoke(Path.GetFileName(relativePath))))
            {
                report.AddCount($"{recoveryReason}.Skipped.Tmp", 1);
                LOG.Info($"Reason='{recoveryReason}' - Skipped recover of tmp file, relativePath='{relativePath}'");
                garbageCollector.CollectWithoutDelay(report, relativePath);
                return fileRecovered;
            }

            // The cause is recorded even when the recovery below is then skipped for lack of a
            // hard link.
            failureReason.IfPresent((reason) => report.AddFailure($"{recoveryReason}.{FILE_RECOVERED_CAUSE}", reason));

            // Content comes from the hard link kept for this file id, not from the cached path, so
            // with no link there is nothing to recover.
            string hardLinkPath = hardLinkManager.GetHardLinkPath(fileId);
            if (!File.Exists(hardLinkPath))
            {
                report.AddCount($"{recoveryReason}.Skipped.NoHardlink", 1);
                LOG.Info($"Reason='{recoveryReason}' - No hardlink found for local file {relativePath}. Expected hardlink: {hardLinkPath}");
                garbageCollector.CollectWithoutDelay(report, relativePath);
                return fileRecovered;
            }

            // fileRecovered is captured by this closure and turns true only after the move or copy
            // completes, so the return value says whether a recovered file was written.
            MetricsUtils.Instrument(report, $"{recoveryReason}.{FILE_RECOVERED_METRIC}", () =>
            {
                string recoveredPath = GetNextAvailableFilePath(relativePath, recoveredDirectoryPrefix);

                try
                {
                    // Journal-driven recoveries move the hard link and consume it; every other
                    // reason copies it and leaves the link in place.
                    if (recoveryReason == RecoveryReason.RecoveryJournal || recoveryReason == RecoveryReason.RecoveryJournalOnLogout)
                    {
                        File.Move(hardLinkPath, recoveredPath);
                    }
                    else
                    {
                        File.Copy(hardLinkPath, recoveredPath);
                    }
                    fileRecovered = true;
                } catch (Exception e) {
                    LOG.Warn($"Reason='{recoveryReason}' - Failed to recover file from: '{relativePath}' to: '{recoveredPath}'", e);
                    // A full disk is raised as a LowDiskSpaceException tagged RECOVERING_FILE that
                    // wraps the original IOException; every other failure is rethrown unchanged.
                    if (e is IOException && ExceptionUtils.IsDiskFull(e as IOException))
                    {
                        throw new LowDiskSpaceException(LowDiskSpaceFailureSource.RECOVERING_FILE, $"Failed to recover file: fileId='{fileId}', relativePath='{relativePath}'", e as IOException);

                    }
                    throw;
                }
                LOG.Info($"Reason='{recoveryReason}' - File was recovered from: '{relativePath}' to: '{recoveredPath}'");
            }, logOnFailure: false);

            // Collection also follows a recovery: CollectWithoutDelay evicts the cached file and
            // ignores its last-access time.
            garbageCollector.CollectWithoutDelay(report, relativePath);
            return fileRecovered;
        }

        public void RecoverAllLocalOnlyFiles()
        {
            // Unlike RecoverLocalFile, this copies the file in the cache itself, not a hard link,
            // and never moves or evicts anything.
            foreach (var pair in metadataManager.GetEntriesWithState(ResourceState.LOCAL))
            {
                string fullRelativePath = pathConverter.ToFullPath(pair.Key);
                // Each entry has its own try, so a failure is logged and the loop continues.
                // Running out of numbered names surfaces as MaxRecoveredCopiesExceededException
                // and lands in the general catch.
                try
                {
                    string recoveredPath = GetNextAvailableFilePath(pair.Key, Optional.Empty<string>());
                    File.Copy(fullRelativePath, recoveredPath);
                    LOG.Info("File was recovered from: " + fullRelativePath + " to: " + recoveredPath);
                }
                catch (FileNotFoundException)
                {
                    // A file missing from the cache is logged at info level rather than as an
                    // error.
                    LOG.Info("File was NOT recovered from: " + fullRelativePath + " to the recovery folder. Source file no longer exists, it may have been moved.");
                }
                catch (Exception e)
                {
                    LOG.Error("File was NOT recovered from: " + fullRelativePath + " to the recovery folder.", e);
                }
            }
        }

        /// <summary>
        /// Builds the target as &lt;recovery dir&gt;[\&lt;prefix&gt;]&lt;relative
        /// folder&gt;\&lt;name&gt;. The relative folder is joined by plain concatenation, so it is
        /// expected to start with a separator: directory C:\Rec and relativePath \docs\a.txt give
        /// C:\Rec\docs\a.txt.
        /// </summary>
        private string GetNextAvailableFilePath(string relativePath, Optional<string> recoveredDirectoryPrefix)
        {
            string pathToContainingFolder = Path.GetDirectoryName(relativePath);
            string nameOfFileWithExtension = Path.GetFileName(relativePath);
            string nameOfFileWithoutExtension = Path.GetFileNameWithoutExtension(nameOfFileWithExtension);
            string fileExtension = Path.GetExtension(nameOfFileWithExtension);

            string recoveredDirectory = recoveredFilesDirectory;
            // A prefix adds one folder level under the recovery directory, ahead of the mirrored
            // relative folder.
            recoveredDirectoryPrefix.IfPresent((string prefix) => recoveredDirectory = Path.Combine(recoveredFilesDirectory, prefix));
            string basePath = recoveredDirectory + pathToContainingFolder;
            string recoveredPath = Path.Combine(basePath, nameOfFileWithExtension);

            int i = 1;
            // On a clash, a counter goes before the extension. If report.docx and report(1).docx
            // exist, the loop tries report(1).docx and then report(2).docx, and stops there with i
            // at 3.
            while (File.Exists(recoveredPath) && i <= MAX_RECOVERED_COPIES)
            {
                // File already exits in the recovery folder. Thus modify the file name by appending a number in parentheses.
                // "document.docx" will become "document(1).docx" and so on
                string recoveredFileName = nameOfFileWithoutExtension + "(" + i + ")" + fileExtension;
                recoveredPath = Path.Combine(basePath, recoveredFileName);
                i++;
            }

            // Once the counter reaches the limit, the last name tried goes into the exception and
            // no folder is prepared.
            if (i >= MAX_RECOVERED_COPIES)
            {
                // There is no valid name we can use this time.
                throw new Exceptions.MaxRecoveredCopiesExceededException("Could not generate a valid filename for: " + recoveredPath);
            }

            // The folder step runs only after a name is settled, just before the path is returned
            // for the move or copy.
            Util.Directories.Create(basePath, false);
            return recoveredPath;
        }
    }
}
