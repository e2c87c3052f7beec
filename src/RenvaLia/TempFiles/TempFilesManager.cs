/*
 * Decides whether a file or folder touched by a given process should be kept local only. It
 * combines feature flags, a fetched TempFilesConfig and optional extra path predicates.
 * TreatAsLocalOnlyFileOrFolder validates the inputs and checks the feature flags, then runs the
 * decision inside a metrics instrument whose report is named by whether the item is a folder. A
 * file qualifies only when the file itself matches (hidden, listed extension or an extra decider)
 * and its process is listed; a folder qualifies on the process alone. Any exception inside the
 * method is logged and answered with false.
 */
using RenvaLia.FeatureManager;
using RenvaLia.FeatureManager.FeatureFetcher;
using RenvaLia.TempFiles.Config;
using IxbeRex.Metrics;
using IxbeRex.Util;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace RenvaLia.TempFiles
{

    public class TempFilesManager : ITempFilesManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TempFilesManager));

        private readonly ITempFilesConfigManager tempFilesConfigManager;
        private readonly IFeatureManager featureManager;
        private readonly IMetricsReporter metricsReporter;
        /// <summary>
        /// May be null, in which case FileQualifiesAsLocalOnly skips the extra deciders.
        /// </summary>
        private readonly List<LocalOnlyDecider> additionalLocalOnlyDeciders;
        /// <summary>
        /// When this is false, folders are never treated as local only, whatever the configuration
        /// says.
        /// </summary>
        private readonly Boolean identifyLocalOnlyFolder;

        public TempFilesManager(
            ITempFilesConfigManager tempFilesConfigManager,
            IFeatureManager featureManager,
            List<LocalOnlyDecider> additionalLocalOnlyDeciders,
            Boolean identifyLocalOnlyFolder,
            IMetricsReporter metricsReporter)
        {
            this.tempFilesConfigManager = tempFilesConfigManager;
            this.featureManager = featureManager;
            this.additionalLocalOnlyDeciders = additionalLocalOnlyDeciders;
            this.identifyLocalOnlyFolder = identifyLocalOnlyFolder;
            this.metricsReporter = metricsReporter;
        }

        public bool TreatAsLocalOnlyFileOrFolder(
           string fileOrFolderPath,
           System.IO.FileAttributes fileAttributes,
           Optional<string> processPath)
        {
            try
            {
                // Runs first so that the later reads of processPath.Value are certain to find a
                // value with a non-blank file name.
                if (!PerformInputValidations(fileOrFolderPath, processPath))
                {
                    return false;
                }

                if (!featureManager.IsFeatureEnabled(FeatureName.TempFileHandling))
                {
                    return false;
                }
                var isDirectory = IxbeRex.Util.Files.IsDirectory(fileAttributes);
                if(isDirectory)
                {
                    // A folder goes on only if this flag is set and the
                    // SkipIdentifyingLocalOnlyFolder feature is off. Files bypass this gate.
                    if (!identifyLocalOnlyFolder ||
                        featureManager.IsFeatureEnabled(FeatureName.SkipIdentifyingLocalOnlyFolder))
                    {
                        return false;
                    }
                }
                // The config is fetched inside the instrumented lambda on every call, so the
                // lookup is timed together with the decision.
                return MetricsUtils.Instrument(metricsReporter.CreateReport(isDirectory? "TreatAsLocalOnlyFolder" : "TreatAsLocalOnlyFile"),
                    "remote", () =>
                    {
                        var tempFilesConfig = tempFilesConfigManager.GetTempFilesConfig();
                        if(isDirectory) {
                            return ProcessQualifiesAsLocalOnly(Path.GetFileName(processPath.Value), tempFilesConfig);
                        } else
                        {
                            // The file test runs first and && short-circuits, so the process list
                            // is consulted only for files that already match.
                            return FileQualifiesAsLocalOnly(fileOrFolderPath, fileAttributes, tempFilesConfig) &&
                                ProcessQualifiesAsLocalOnly(Path.GetFileName(processPath.Value), tempFilesConfig);
                        }                       
                    },
                    false);
            }
            catch (Exception e)
            {
                LOG.Error("An error occurred while checking if file should be treated as local only", e);
                return false;
            }
        }

        private bool PerformInputValidations(string filePath, Optional<string> processPath)
        {
            // A blank path or an absent process path makes the whole check answer false instead of
            // failing later.
            if (string.IsNullOrWhiteSpace(filePath) || !processPath.HasValue)
            {
                return false;
            }

            // A process path ending in a separator, such as C:\Tools\, has an empty file name and
            // is rejected here.
            if (string.IsNullOrWhiteSpace(Path.GetFileName(processPath.Value)))
            {
                return false;
            }

            return true;
        }

        private bool FileQualifiesAsLocalOnly(string filePath,
            System.IO.FileAttributes fileAttributes, TempFilesConfig tempFilesConfig)
        {
            // The checks run in order and the first match returns true, so the remaining checks
            // and deciders are not called.
            if (IsHidden(fileAttributes) || LocalOnlyByExtension(Path.GetExtension(filePath), tempFilesConfig))
            {
                return true;
            }

            if (additionalLocalOnlyDeciders != null)
            {
                foreach (var additionalLocalOnlyDecider in additionalLocalOnlyDeciders)
                {
                    if (additionalLocalOnlyDecider(filePath))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private bool IsHidden(System.IO.FileAttributes fileAttributes)
        {
            return IxbeRex.Util.Files.IsHidden(fileAttributes);
        }

        private bool LocalOnlyByExtension(string fileExtension, TempFilesConfig tempFilesConfig)
        {
            // Path.GetExtension returns the extension with its leading dot, or an empty string for
            // names without one; an empty extension ends here as false.
            if (string.IsNullOrWhiteSpace(fileExtension))
            {
                return false;
            }

            var allTempFileExtensions = tempFilesConfig.TempFileExtensionsSet;
            if (allTempFileExtensions == null || allTempFileExtensions.Count == 0)
            {
                return false;
            }

            // The extension is upper-cased before the lookup. The set must therefore hold
            // upper-case, dot-prefixed entries such as .TMP, unless its comparer ignores case.
            return allTempFileExtensions.Contains(fileExtension.ToUpperInvariant());
        }

        private bool ProcessQualifiesAsLocalOnly(string processName, TempFilesConfig tempFilesConfig)
        {
            var whitelistedProcessesSet = tempFilesConfig.WhitelistedProcessesSet;
            if (whitelistedProcessesSet == null || whitelistedProcessesSet.Count == 0)
            {
                return false;
            }

            // Matching is ordinal and case-insensitive on the bare file name, so
            // C:\Apps\Editor.EXE matches an entry editor.exe. A null or empty list means no
            // process qualifies.
            return whitelistedProcessesSet.Any(p => p.Equals(processName, StringComparison.OrdinalIgnoreCase));
        }

        public void Dispose()
        {
            // Only the config manager is disposed; the feature manager and the metrics reporter
            // are not.
            if (tempFilesConfigManager != null)
            {
                tempFilesConfigManager.Dispose();
            }
        }
    }
}
