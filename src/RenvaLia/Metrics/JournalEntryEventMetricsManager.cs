/*
 * Turns journal entries into usage reports for local-only file creations, local-only folder
 * creations and short-lived file deletions. The constructor binds the private handler to
 * EntryAddedEventHandler, which other code can subscribe to the journal's entry-added event. Each
 * entry is routed by its Action to one capture method, and each capture method creates its own
 * named report through the injected reporter. The deletion path alone reads the minute threshold,
 * which is set at construction and can be replaced later through
 * SetMaxTimeElapsedSinceCreationMin.
 */
using RenvaLia.Sync;
using System;
using IxbeRex.Metrics;
using IxbeRex.Util;

namespace RenvaLia.Metrics
{
    public class JournalEntryEventMetricsManager
    {
        internal const string TIME_ELAPSED_METRIC = "TimeElapsed";
        internal const string HIDDEN_METRIC = "Hidden";
        internal const string FILE_EXT_METRIC = "FileExt";
        internal const string IS_LOCAL_ONLY_FILE_METRIC = "IsLocalOnlyFile";
        internal const string IS_LOCAL_ONLY_FOLDER_METRIC = "IsLocalOnlyFolder";
        internal const string UNKNOWN_VALUE = "Unknown";

        internal const string LOCAL_PREFIX = "local";

        public readonly JournalEntryAddedEventHandler EntryAddedEventHandler;

        private readonly IMetricsReporter metricsReporter;
        /// <summary>
        /// Kept as a double so it compares directly with TimeSpan.TotalMinutes in
        /// CaptureMetricsOnFileDeletion.
        /// </summary>
        private double maxTimeElapsedSinceCreationMin;

        public JournalEntryEventMetricsManager(IMetricsReporter metricsReporter, int maxTimeElapsedSinceCreationMin)
        {
            this.metricsReporter = metricsReporter;
            this.maxTimeElapsedSinceCreationMin = Convert.ToDouble(maxTimeElapsedSinceCreationMin);
            // Binding the delegate once gives a single instance, so the same handler object can be
            // both added to and removed from an event.
            EntryAddedEventHandler = Journal_EntryAddedHandler;
        }

        internal void SetMaxTimeElapsedSinceCreationMin(int maxTimeElapsedSinceCreationMin)
        {
            this.maxTimeElapsedSinceCreationMin = Convert.ToDouble(maxTimeElapsedSinceCreationMin);
        }

        private void Journal_EntryAddedHandler(JournalEntry entry)
        {
            // The whole dispatch runs inside Functions.RunSafely, so a failing report call is
            // handled there rather than in the journal code that raised the event.
            Functions.RunSafely(
                () =>
                {
                    // A null entry, or any action other than the three listed cases, produces no
                    // report.
                    if (entry != null)
                    {
                        switch (entry.Action)
                        {
                            case Actions.CreateLocal:
                                CaptureMetricsForLocalOnlyFile(entry);
                                break;
                            case Actions.CreateLocalFolder:
                                CaptureMetricsForLocalOnlyFolder(entry);
                                break;
                            case Actions.Delete:
                                CaptureMetricsOnFileDeletion(entry);
                                break;
                            default: break;
                        }
                    }
                }, true);

        }

        internal const string LOCAL_ONLY_FILE_CREATION_REPORT = "LocalOnlyFileCreation";

        internal const string LOCAL_ONLY_FOLDER_CREATION_REPORT = "LocalOnlyFolderCreation";

        internal const string FILE_DELETION_REPORT = "FileDeletion";

        private void CaptureMetricsOnFileDeletion(JournalEntry entry)
        {
            // Entries without a recorded file creation time cannot yield an elapsed time, so no
            // report is made for them.
            if (!entry.FileCreationTimeTicks.HasValue)
            {
                return;
            }

            DateTime fileCreationDate = new DateTime(entry.FileCreationTimeTicks.Value);
            // The deletion moment is the journal entry's own creation time, so the elapsed time
            // runs from file creation to when the delete was journaled.
            DateTime fileDeletionDate = new DateTime(entry.CreationTicks);
            double timeElapsedSinceCreationMins = fileDeletionDate.Subtract(fileCreationDate).TotalMinutes;

            // Metrics are only valid for documents created/deleted during a duration of maxTimeElapsedSinceCreationMin
            // Ignore other documents to keep the metrics clean (and eliminate DDoS potentials)
            if (timeElapsedSinceCreationMins <= maxTimeElapsedSinceCreationMin)
            {
                MetricsReport report = metricsReporter.CreateReport(FILE_DELETION_REPORT);
                report.Properties[TIME_ELAPSED_METRIC] = timeElapsedSinceCreationMins.ToString();
                report.Properties[HIDDEN_METRIC] = Files.IsHidden(entry.Attributes).ToString();
                // Paths with no extension are reported with the "Unknown" fallback value.
                report.Properties[FILE_EXT_METRIC] = Files.GetExtension(entry.CurrentPath, Optional.of(UNKNOWN_VALUE));
                report.AddSuccess(LOCAL_PREFIX);
            }
        }

        private void CaptureMetricsForLocalOnlyFile(JournalEntry entry)
        {
            MetricsReport report = metricsReporter.CreateReport(LOCAL_ONLY_FILE_CREATION_REPORT);
            report.Properties[HIDDEN_METRIC] = Files.IsHidden(entry.Attributes).ToString();
            report.Properties[FILE_EXT_METRIC] = Files.GetExtension(entry.CurrentPath, Optional.of(UNKNOWN_VALUE));
            // Each creation event adds a count of 1, so totals come from summing reports.
            report.AddCount(IS_LOCAL_ONLY_FILE_METRIC, 1);
        }

        private void CaptureMetricsForLocalOnlyFolder(JournalEntry entry)
        {
            MetricsReport report = metricsReporter.CreateReport(LOCAL_ONLY_FOLDER_CREATION_REPORT);
            report.AddCount(IS_LOCAL_ONLY_FOLDER_METRIC, 1);
        }
    }
}
