using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Amazon;
using Amazon.KeyManagementService;
using IxbeRex;
using IxbeRex.Assets;
using IxbeRex.Settings;
using IxbeRex.SystemProperties;
using IxbeRex.Util;
using log4net;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json.Linq;
using RenvaLia;
using RenvaLia.Cache.Model;
using RenvaLia.FeatureManager;
using RenvaLia.FeatureManager.FeatureFetcher;
using RenvaLia.Logs;
using RenvaLia.Restart;
using RenvaLia.StatusMonitor;
using RenvaLia.StorageProvider;
using RenvaLia.StorageProvider.WorkDocs;
using RenvaLia.Sync;
using RenvaLia.Util;
using RenvaLia.Util.Net;
using WorkDrive.Tests.StorageProvider;
using WorkDrive.Tests.Sync;
using Xunit;
using PelriLioClient = RenvaLia.StorageProvider.WorkDocs.PelriLioClient;

namespace WorkDrive.Tests.Framework
{
    /// <summary>
    /// The drive's background parts as <see cref="WorkDriveFramework.Initialize"/> and the drive client create them,
    /// against the WorkDocs replacement and the sign-in stand-in of stubs/Amazon.
    /// </summary>
    [Collection(StoreFixture.COLLECTION)]
    public class WorkDriveFrameworkTest : IDisposable
    {
        private readonly StoreFixture store;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "workdrive-framework-" + Guid.NewGuid().ToString("N"));
        private readonly LogArchivePaths logs;

        public WorkDriveFrameworkTest(StoreFixture store)
        {
            this.store = store;
            logs = new LogArchivePaths(Path.Combine(folder, "logs"), Path.Combine(folder, "logs", "sent"));
            Directory.CreateDirectory(logs.ClientLogPath);
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
        }

        [Fact]
        public void ANewDataFolderStartsWorkingPartsAndTheNextStartFinishesPendingEntries()
        {
            string settings = store.NewSettingsFile();
            string myDocumentsId;
            using (var drive = new DriveStart(settings, "ivan", true))
            {
                Assert.Equal("acme", drive.UserInfo.OrganizationName.Value);
                Assert.True(drive.Availability.IsAvailable());
                drive.FetchFolders.FetchFolder(Constants.ROOT_RELATIVE_PATH, drive.Metrics.CreateReport("Test"));
                string plan = DriveStart.MyDocuments("plan.txt");
                var report = drive.Metrics.CreateReport("Test");
                // The create handler's checks of a new file
                drive.PathValidator.ValidatePath(plan, false);
                drive.NameValidator.ValidateResourceName(plan, report);
                Assert.False(drive.TempFiles.TreatAsLocalOnlyFileOrFolder(plan, FileAttributes.Normal, Optional.Empty<string>()));
                Assert.True(drive.Permissions.IsActionAllowed(Actions.Create, plan, null, Optional.Empty<string>(), report));

                drive.CreateFile(plan, "first");
                drive.JournalReader.ReadAll();
                myDocumentsId = drive.StorageProvider.GetUserProfile().RootFolderId;
                Assert.Equal(new[] { "plan.txt" }, Documents(drive.StorageProvider, myDocumentsId).Select(d => d.Name));
                drive.CreateFile(DriveStart.MyDocuments("notes.txt"), "second");
            }

            using (var drive = new DriveStart(settings, "ivan", false))
            {
                Assert.True(drive.Journal.IsEmpty());
                Assert.Equal(new[] { "notes.txt", "plan.txt" }, Documents(drive.StorageProvider, myDocumentsId).Select(d => d.Name));
                Assert.Contains(StringResources.Message_Synchronizing_Documents, drive.Notification.Messages);
            }
        }

        [Fact]
        public void FeaturesComeFromTheCommandLineAndTheFetchedConfigWhichFallsBackToItsCacheThenTheEmbeddedOne()
        {
            string cache = Path.Combine(folder, "feature-config.json");
            var server = new LocalServer { Body = Config(FeatureName.PersistFavoritesData, FeatureName.UseTransactionalMetadataManager) };
            var options = new Options { Features = "{\"UseDedupingJournal\":true}" };
            var features = new FeatureManager(TimeSpan.FromMinutes(15), store.Metrics, Fetcher(server.Url, cache),
                new OptionsFeatureFetcher(options));
            features.Initialize();
            Assert.True(features.IsFeatureEnabled(FeatureName.UseDedupingJournal));
            Assert.True(features.IsFeatureEnabled(FeatureName.PersistFavoritesData));
            Assert.True(features.IsFeatureEnabled(FeatureName.UseTransactionalMetadataManager));

            server.Body = Config(FeatureName.PersistFavoritesData);
            features.UpdateFeatures();
            Assert.False(features.IsFeatureEnabled(FeatureName.UseTransactionalMetadataManager));

            server.Dispose();
            features.UpdateFeatures();
            Assert.True(features.IsFeatureEnabled(FeatureName.PersistFavoritesData));
            Assert.Empty(Fetcher(server.Url, cache + ".missing").FetchFeatures());
        }

        [Fact]
        public void TheManualSwitchAndTheKillSwitchTakeTheDriveOffline()
        {
            using (var drive = new DriveStart(store.NewSettingsFile(), "judy", true))
            {
                Assert.False(drive.OfflineMode.ToggleAvailabilityStatus());
                Assert.Equal(new[] { UnavailableReason.USER_SELECTED_OFFLINE_MODE }, drive.Availability.GetUnavailableReasons().ToArray());
                Assert.False(AppSettings.OnlineStatus);
                Assert.True(drive.OfflineMode.ToggleAvailabilityStatus());
                Assert.True(drive.Availability.IsAvailable());
            }

            using (var server = new LocalServer { Body = "STOP\n" })
            {
                var killSwitch = new PeriodicAvailabilityTracker(new KillSwitchAvailabilityDecider(server.Url),
                    Constants.KILL_SWITCH_CHECK_DELAY, Constants.KILL_SWITCH_CHECK_DELAY);
                var availability = new AggregatedAvailabilityTracker().Add(killSwitch);
                Assert.Equal(new[] { UnavailableReason.KILLSWITCH }, availability.GetUnavailableReasons().ToArray());
                server.Body = "run";
                killSwitch.Evaluate();
                Assert.True(availability.IsAvailable());
                availability.Dispose();
            }
        }

        [Fact]
        public void TheStatusMonitorReportsSyncingThenAJournalFailureThenUpToDateToThePopupAndTheIcon()
        {
            using (var drive = new DriveStart(store.NewSettingsFile(), "kate", true, "{\"JournalReaderResultHandlerEnabled\":true}"))
            {
                var statuses = new Recorder<DriveStatus>();
                drive.StatusMonitor.Subscribe(statuses);
                new SystemPopupNotificationObserver(drive.Metrics, drive.Notification, TimeSpan.FromMinutes(360)).Register(drive.StatusMonitor);
                new TrayIcon(drive.Notification, drive.Availability).Register(drive.StatusMonitor);
                drive.FetchFolders.FetchFolder(Constants.ROOT_RELATIVE_PATH, drive.Metrics.CreateReport("Test"));
                FileMetadata onTheWeb;
                using (FileStream content = store.TempFile(store.RandomBytes(10)))
                {
                    onTheWeb = drive.StorageProvider.CreateDocument(new ResourceMetadata.Builder(DefaultTimeProvider.INSTANCE)
                        .SetType(ResourceType.FILE).SetState(ResourceState.PRESENT).SetSize(10).Build(),
                        drive.StorageProvider.GetUserProfile().RootFolderId, "draft.txt", content, content.Name);
                }

                drive.CreateFile(DriveStart.MyDocuments("draft.txt"), "the drive's draft");
                drive.JournalReader.ReadAll();
                Assert.Equal(new[] { DriveState.Syncing, DriveState.Error }, Changes(statuses));
                Assert.Equal(new[] { "generic error" }, drive.Notification.Messages);
                Assert.Equal(DriveIconStatus.Error, Assert.Single(drive.Notification.Icons));

                drive.StorageProvider.DeleteDocument(onTheWeb.Id, false);
                drive.JournalReader.ReadAll();
                Assert.Equal(new[] { DriveState.Syncing, DriveState.Error, DriveState.Syncing, DriveState.UpToDate }, Changes(statuses));
                Assert.Equal(StringResources.PopupErrorRecoverySuccessMessage, drive.Notification.Messages.Last());
                Assert.Equal(DriveIconStatus.Online, drive.Notification.Icons.Last());
                Assert.True(drive.Journal.IsEmpty());
            }
        }

        [Fact]
        public void UploadedLogsAreArchivedEncryptedAndStoredWithTheirKeyInTheLogCollectorsFolder()
        {
            File.WriteAllText(Path.Combine(logs.ClientLogPath, "WorkDrive.log"), "mounted");
            string userId, guid;
            using (var drive = new DriveStart(store.NewSettingsFile(), "mallory", true))
            {
                userId = drive.UserInfo.Id;
                guid = Orchestrator(drive).UploadLogs("It hangs", new List<string>());
            }

            FileMetadata archive = Assert.Single(CollectedLogs(), d => d.Name == userId + "_" + guid + ".zip.aes");
            Assert.Equal(0, archive.Size % 16);
            JToken metadata = JObject.Parse(File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable(Amazon.StubStore.SETTING),
                "workdocs.json")))["Documents"][archive.Id]["CustomMetadata"];
            Assert.Equal("us-west-2", (string)metadata["region"]);
            Assert.NotEmpty(Convert.FromBase64String((string)metadata["key"]));
        }

        [Fact]
        public void AnIncidenceIsLoggedAndThenUploadedByTheIncidenceTimer()
        {
            // The incidence log's appender as the client's App.config would declare it, rolling at each line here.
            var appender = new IxbeRex.Logs.AutoDeleteRollingFileAppender
            {
                Name = "IncidenceLogAppender", File = Path.Combine(logs.ClientLogPath, "incidence_log"), MaxFileSize = 1,
                RollingStyle = log4net.Appender.RollingFileAppender.RollingMode.Size, MaxSizeRollBackups = -1, CountDirection = 1,
                RetentionSizeMaxMB = -1, Layout = new log4net.Layout.PatternLayout("%m%n")
            };
            appender.ActivateOptions();
            var logger = (Logger)LogManager.GetLogger(typeof(IncidenceLogManager).FullName + "PIIFree").Logger;
            bool configured = logger.Repository.Configured;
            logger.Repository.Configured = true;
            logger.AddAppender(appender);
            string userId;
            try
            {
                using (var drive = new DriveStart(store.NewSettingsFile(), "niaj", true, "{\"UploadIncidenceLogs\":true}"))
                {
                    userId = drive.UserInfo.Id;
                    drive.Incidences.LogsUploadOrchestrator = Optional.Of<ILogsUploadOrchestrator>(Orchestrator(drive));
                    drive.Incidences.UserInfo = Optional.Of(drive.UserInfo);
                    drive.Incidences.LogIncidence(new InvalidOperationException("the drive failed"));

                    // The client's incidence timer; the gate lets the test wait for a running upload when it is done.
                    var report = drive.Metrics.CreateReport("Main");
                    var gate = new object();
                    bool stopped = false;
                    using (new Timer(state => { lock (gate) { if (!stopped) drive.Incidences.UploadIncidenceLogs(report); } },
                        null, TimeSpan.Zero, TimeSpan.FromMilliseconds(200)))
                    {
                        Assert.True(SpinWait.SpinUntil(() => Directory.Exists(logs.SentLogPath) &&
                            Directory.GetFiles(logs.SentLogPath, LogArchiver.INCIDENCE_LOG_UPLOAD_PATTERN).Any(), TimeSpan.FromSeconds(30)));
                        lock (gate)
                        {
                            stopped = true;
                        }
                    }
                }
            }
            finally
            {
                logger.RemoveAppender(appender);
                appender.Close();
                logger.Repository.Configured = configured;
            }
            Assert.Contains(CollectedLogs(), d => d.Name.StartsWith("INCIDENCE_" + userId + "_"));
        }

        [Fact]
        public void ASecondInstanceIsRefusedAndACrashIsReportedAtTheNextStartWhichRestartsWithTheReason()
        {
            var started = new List<string>();
            Func<AppRestartManager> start = () => new AppRestartManager(new WinClientCommon.AppMutex.WinMutexProvider(
                    Process.GetCurrentProcess().ProcessName), new WinClientCommon.ProcessUtil.WinProcessValidator(Process.GetCurrentProcess()),
                DefaultTimeProvider.INSTANCE, folder, TimeSpan.FromMinutes(5), false, "WorkDriveClient.exe", new[] { "--siteId", "acme" },
                (exe, arguments) => started.Add(exe + " " + arguments), null);
            AppRestartManager first = start();
            Assert.True(first.TakeAppMutex(TimeSpan.FromSeconds(1)));
            // Mono's named mutexes are per process: the second instance runs on a thread of its own.
            bool secondInstance = true;
            var thread = new Thread(() => secondInstance = start().TakeAppMutex(TimeSpan.FromSeconds(1)));
            thread.Start();
            thread.Join();
            Assert.False(secondInstance);

            // At a crash the thread that failed (a timer's) releases it, then restarts
            first.StoreCrashFailureMsg(new InvalidOperationException("the drive failed"));
            System.Threading.Tasks.Task.Run(() =>
            {
                first.ReleaseAppMutex("Crashed");
                first.RestartApplicationIfNeeded(RestartReason.Crashed);
            }).Wait();
            Assert.Equal(new[] { "WorkDriveClient.exe --siteId acme --cleanCache --restartApp true" }, started);

            AppRestartManager next = start();
            Assert.True(next.TakeAppMutex(TimeSpan.FromSeconds(1)));
            Assert.True(next.StartingAfterACrash(out string crash));
            Assert.Contains("System.InvalidOperationException: the drive failed", crash);
            Assert.False(next.StartingAfterAJournalProcessingCrash());
            next.RestartApplicationIfNeeded(RestartReason.Crashed);
            Assert.Single(started);
            next.RestartApplicationIfNeeded(RestartReason.ToDeregister);
            Assert.Equal("WorkDriveClient.exe --siteId acme --loggedOut --restartApp true", started[1]);
            next.ReleaseAppMutex("Normal application exit");
        }

        /// <summary>
        /// As WorkDriveClient.createLogsUploadOrchestrator builds LogsUploadOrchestrator, with the logs of the temp folder.
        /// </summary>
        private BaseLogsUploadOrchestrator Orchestrator(DriveStart drive)
        {
            RegionEndpoint region = drive.UserInfo.Region;
            ILogUploader uploader = new WorkDocsLogUploader(drive.LogUploadClient.Value,
                credentials => new PelriLioClient(null, credentials, region, drive.Availability),
                client => new WorkDocsStorageProvider(null, region, client, drive.Metrics, drive.Availability), drive.UserInfo.Id,
                credentials => new KmsEncryption(new AmazonKeyManagementServiceClient(credentials, region), "alias/LogUploaderEncryption"));
            return new BaseLogsUploadOrchestrator(drive.Features, uploader, logs, new LogArchiver(logs));
        }

        private List<FileMetadata> CollectedLogs()
        {
            IStorageProvider collector = store.SignIn("workdocs-log-collector", store.NewSettingsFile(), out _);
            return Documents(collector, collector.GetUserProfile().RootFolderId);
        }

        private static List<FileMetadata> Documents(IStorageProvider provider, string folderId)
        {
            provider.ListFolder(folderId, out _, out List<FileMetadata> documents);
            return documents.OrderBy(d => d.Name).ToList();
        }

        private static DriveState[] Changes(Recorder<DriveStatus> statuses)
        {
            return statuses.Events.Select(s => s.DriveState).Where((state, i) => i == 0 || statuses.Events[i - 1].DriveState != state)
                .ToArray();
        }

        private HttpFeatureFetcher Fetcher(string url, string cacheFile)
        {
            return new HttpFeatureFetcher(SystemType.PC, Constants.BUILD_TYPE, Constants.VERSION, "us-west-2", Optional.Of("acme"),
                new AggregatedAvailabilityTracker(), cacheFile, url, store.Metrics);
        }

        private static string Config(params FeatureName[] enabled)
        {
            return "{" + string.Join(",", enabled.Select(name => "\"" + name +
                "\":{\"BuildType\":\"PROD\",\"Version\":\"0.0\",\"Region\":[\"*\"],\"SiteId\":[\"acme\"]}")) + "}";
        }

        /// <summary>
        /// The client's tray icon observer (WindowsTrayManager) without its menu.
        /// </summary>
        private class TrayIcon : SystemIconNotificationObserver<RecordingNotification>
        {
            public TrayIcon(RecordingNotification tray, IAvailabilityTracker availability) : base(tray, availability, action => action())
            {
            }

            protected override void SetUIItems(IImmutableSet<UnavailableReason> reasons, DriveIconStatus driveIconStatus)
            {
            }
        }
    }
}
