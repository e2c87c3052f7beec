using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using IxbeRex.Metrics;
using IxbeRex.SystemProperties;
using RenvaLia.FeatureManager;
using RenvaLia.FeatureManager.FeatureFetcher;
using RenvaLia.Logs;
using RenvaLia.StatusMonitor;
using RenvaLia.Util;
using RenvaLia.Util.Net;
using WorkDrive.Tests.Sync;
using Xunit;

namespace WorkDrive.Tests.Framework
{
    /// <summary>
    /// The rules the drive's background parts rest on: the status monitor's reduction, the order in which features
    /// merge, the aggregation of availability, and the staging and clean-up of archived logs.
    /// </summary>
    public class BackgroundRulesTest
    {
        private readonly IMetricsReporter metrics = new MetricsReporter("", "", "", "", SystemType.PC, new NullRecorder());

        [Fact]
        public void TheDriveIsSyncingWhileAPartSyncsInErrorWhileAPartFailedAndUpToDateOtherwise()
        {
            var journal = new Observable<JournalQueueStatus>();
            var files = new Observable<FileSyncStatus>();
            var handler = new Observable<JournalHandlerStatus>();
            Recorder<DriveStatus> statuses = Monitor(JournalTest.Features(FeatureName.JournalReaderResultHandlerEnabled), journal, files, handler);
            journal.Notify(new JournalQueueStatus(DriveState.Syncing, DriveComponent.JournalReader));
            journal.Notify(new JournalQueueStatus(DriveState.Error, DriveComponent.JournalReader));
            handler.Notify(Failure());
            handler.Notify(Failure());
            journal.Notify(new JournalQueueStatus(DriveState.UpToDate, DriveComponent.JournalReader));
            files.Notify(new FileSyncStatus("a.txt", "W:/a.txt", DriveComponent.JournalHandler, FileSyncState.Uploading));
            files.Notify(new FileSyncStatus("b.txt", "W:/b.txt", DriveComponent.JournalHandler, FileSyncState.Syncing));
            files.Notify(new FileSyncStatus("b.txt", "W:/b.txt", DriveComponent.JournalHandler, FileSyncState.DownloadError));

            Assert.Equal(new[] { DriveState.Syncing, DriveState.Error, DriveState.Error, DriveState.UpToDate, DriveState.Syncing,
                DriveState.Error }, statuses.Events.Select(s => s.DriveState).ToArray());
            Assert.Equal(JournalEventType.JournalError, statuses.Events[2].JournalHandler.Value.EventType);

            var otherHandler = new Observable<JournalHandlerStatus>();
            Recorder<DriveStatus> withoutHandlerEvents = Monitor(JournalTest.Features(), journal, files, otherHandler);
            otherHandler.Notify(Failure());
            Assert.Empty(withoutHandlerEvents.Events);
        }

        [Fact]
        public void ALaterFetcherOverridesAnEarlierOneAndOnlyAChangeRaisesTheFeaturesEvent()
        {
            var fetched = new StaticFeatureFetcher(new Dictionary<FeatureName, bool>
            {
                { FeatureName.PersistFavoritesData, true }, { FeatureName.UseDedupingJournal, true }
            }, false);
            var commandLine = new StaticFeatureFetcher(new Dictionary<FeatureName, bool> { { FeatureName.UseDedupingJournal, false } });
            var features = new FeatureManager(TimeSpan.FromHours(1), metrics, fetched, commandLine);
            features.Initialize();
            var changes = new List<bool>();
            features.SubscribeEvents(FeatureName.PersistFavoritesData, (s, e) => changes.Add(true), (s, e) => changes.Add(false));
            Assert.True(features.IsFeatureEnabled(FeatureName.PersistFavoritesData));
            Assert.False(features.IsFeatureEnabled(FeatureName.UseDedupingJournal));
            Assert.False(features.IsFeatureEnabled(FeatureName.UseTransactionalMetadataManager));

            fetched.AddFeature(FeatureName.PersistFavoritesData, false);
            features.UpdateFeatures();
            features.UpdateFeatures();
            Assert.Equal(new[] { false }, changes);
        }

        [Fact]
        public void TheDriveIsUnavailableForEveryReasonOfItsTrackersAndReportsOnlyChanges()
        {
            var network = new Decider();
            var killSwitch = new Decider();
            var networkTracker = new PeriodicAvailabilityTracker(network, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            var killSwitchTracker = new PeriodicAvailabilityTracker(killSwitch, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            var availability = new AggregatedAvailabilityTracker().Add(networkTracker).Add(killSwitchTracker);
            var changes = new List<int>();
            availability.StatusChanged += (sender, reasons) => changes.Add(reasons.Count);

            network.Reasons = ImmutableHashSet.Create(UnavailableReason.NO_NETWORK_CONNECTION);
            networkTracker.Evaluate();
            killSwitch.Reasons = ImmutableHashSet.Create(UnavailableReason.KILLSWITCH);
            killSwitchTracker.Evaluate();
            Assert.False(availability.IsAvailableExcept(UnavailableReason.KILLSWITCH));
            network.Reasons = AbstractAvailabilityTracker.AVAILABLE;
            networkTracker.Evaluate();
            killSwitchTracker.Evaluate();
            Assert.Equal(new[] { 1, 2, 1 }, changes);
            Assert.True(availability.IsAvailableExcept(UnavailableReason.KILLSWITCH));

            availability.Dispose();
            Assert.Throws<ObjectDisposedException>(() => networkTracker.IsAvailable());
        }

        [Fact]
        public void LogsAreStagedWithTheMessageAndAttachmentsThenZippedAndTheStagingFolderIsRemoved()
        {
            string folder = Path.Combine(Path.GetTempPath(), "workdrive-archive-" + Guid.NewGuid().ToString("N"));
            var paths = new LogArchivePaths(Path.Combine(folder, "logs"), Path.Combine(folder, "logs", "sent"));
            Directory.CreateDirectory(paths.SentLogPath);
            File.WriteAllText(Path.Combine(paths.ClientLogPath, "WorkDrive.log"), "now");
            File.WriteAllText(Path.Combine(paths.SentLogPath, "WorkDrive_1.log.gz"), "before");
            string attachment = Path.Combine(folder, "screenshot.png");
            File.WriteAllText(attachment, "picture");
            var archiver = new LogArchiver(paths);

            string staging = archiver.CreateStagingDirectory();
            archiver.SaveMessage(staging, "It hangs");
            archiver.SaveClientLog(staging);
            archiver.AttachFile(staging, attachment);
            archiver.AttachFile(staging, attachment);
            Assert.False(archiver.SaveIncidenceLogs(staging));
            string stagingFolder = archiver.GetStagingDir(staging);
            Assert.Equal(new[] { "WorkDrive.log", "WorkDrive_1.log.gz", "attachments/screenshot(1).png", "attachments/screenshot.png",
                "comments.txt" }, Directory.GetFiles(stagingFolder, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(stagingFolder.Length + 1)).OrderBy(n => n, StringComparer.Ordinal));
            archiver.CompressLogsToTempFolder(staging, Path.Combine(folder, "logs.zip"));
            archiver.DeleteStagingDirectory();

            Assert.Equal("PK", File.ReadAllText(Path.Combine(folder, "logs.zip")).Substring(0, 2));
            Assert.False(Directory.Exists(Path.Combine(paths.ClientLogPath, LogArchiver.STAGING_FOLDERNAME)));
            Directory.Delete(folder, true);
        }

        private Recorder<DriveStatus> Monitor(IFeatureManager features, IObservable<JournalQueueStatus> journal,
            IObservable<FileSyncStatus> files, IObservable<JournalHandlerStatus> handler)
        {
            var monitor = new DriveStatusMonitor(features, metrics);
            monitor.Register(journal);
            monitor.Register(files);
            monitor.Register(handler);
            var statuses = new Recorder<DriveStatus>();
            monitor.Subscribe(statuses);
            return statuses;
        }

        private static JournalHandlerStatus Failure()
        {
            return new JournalHandlerStatus(new JournalHandlerData(JournalEventType.JournalError, JournalFailureReasonCategory.UnrecoverableError,
                JournalFailureCategoryToErrorMessageInfoMatcher.GetFailureMessageInfo(JournalFailureReasonCategory.UnrecoverableError)));
        }

        private class Decider : IAvailabilityDecider
        {
            public volatile IImmutableSet<UnavailableReason> Reasons = AbstractAvailabilityTracker.AVAILABLE;
            public IImmutableSet<UnavailableReason> Check() => Reasons;
        }
    }
}
