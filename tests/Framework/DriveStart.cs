using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using Amazon;
using Amazon.WorkDocs;
using IxbeRex;
using IxbeRex.Metrics;
using IxbeRex.Native;
using IxbeRex.Settings;
using IxbeRex.SystemProperties;
using IxbeRex.User;
using IxbeRex.Util;
using RenvaLia;
using RenvaLia.Cache;
using RenvaLia.Data;
using RenvaLia.Discovery;
using RenvaLia.FeatureManager;
using RenvaLia.Journal;
using RenvaLia.Logs;
using RenvaLia.Native;
using RenvaLia.Restart;
using RenvaLia.StatusMonitor;
using RenvaLia.StorageProvider;
using RenvaLia.StorageProvider.WorkDocs;
using RenvaLia.StorageProvider.WorkDocs.Auth;
using RenvaLia.Sync;
using RenvaLia.TempFiles;
using RenvaLia.Util;
using RenvaLia.Util.Net;
using RenvaLia.Validator;

namespace WorkDrive.Tests.Framework
{
    /// <summary>
    /// Starts the drive's background parts through <see cref="WorkDriveFramework.Initialize"/> with the arguments that
    /// WorkDriveClient.CompleteInitialization builds (the Windows ones replaced by their stand-ins) for the organization
    /// "acme", and keeps the parts it hands out.
    /// </summary>
    internal class DriveStart : IDisposable
    {
        public readonly IMetricsReporter Metrics = new MetricsReporter("WorkDrive", "1.0", "os", "4.8", SystemType.PC, new NullRecorder());
        public readonly RecordingNotification Notification = new RecordingNotification();
        public readonly AggregatedAvailabilityTracker Availability = new AggregatedAvailabilityTracker();
        public readonly IncidenceLogManager Incidences;
        public readonly ManualSwitchAvailabilityTracker OfflineMode;
        public readonly UserInfo UserInfo;
        public readonly Optional<IPelriLio> LogUploadClient;
        public readonly IStorageProvider StorageProvider;
        public readonly PathValidator PathValidator;
        public readonly IResourceNameValidator NameValidator;
        public readonly IPathConverter PathConverter;
        public readonly IHardLinkManager HardLinks;
        public readonly IAsyncFetchFolderManager FetchFolders;
        public readonly IPermissionsManager Permissions;
        public readonly IJournal Journal;
        public readonly IJournalReader JournalReader;
        public readonly IFeatureManager Features;
        public readonly ITempFilesManager TempFiles;
        public readonly DriveStatusMonitor StatusMonitor;
        private readonly IDatabaseProvider database;

        /// <param name="settingsFile">the user settings (AppSettings) file</param>
        /// <param name="cleanStart">--cleanStart: a new data folder (settings, cache, database and journal reset)</param>
        /// <param name="features">--features: a JSON map of feature names to on/off</param>
        public DriveStart(string settingsFile, string user, bool cleanStart, string features = "{}")
        {
            AppSettings.Initialize(settingsFile);
            var options = new Options
            {
                OAuthCode = user, SiteId = "acme", StorageProvider = StorageProviderType.WorkDocs, CleanStart = cleanStart,
                OnlineStatus = true, RestartSentinelTTLMin = 5, ReaderPeriodSec = 0, FeatureCheckIntervalMinute = 15,
                Features = features, NonAccessedTimeToLiveMin = 3, FolderMetadataTimeToLiveSec = 60, MetadataCacheMaxSize = 100000,
                DedupingJournalCacheSize = 10000, MaxEventNotifyIntervalMin = 60, LongPathSupportedFeature = false,
                MaxPathLength = 256, MaxFolderPathLength = 244, MaxPathComponentLength = 255,
                PathLengthEvalType = IxbeRex.Cache.PathLengthEvalType.Chars, TempFilesConfigRequestTimeoutSec = 5,
                TempFilesConfigCacheTTLMin = 60, MaxTimeElapsedSinceCreationMin = 10, useSqliteJournal = true,
                FavRefreshAndAsynFolderFetchTps = 15, ConnectionPoolSize = 5, ConnectionTtlInMinutes = 60
            };
            Process process = Process.GetCurrentProcess();
            var restartManager = new AppRestartManager(new WinClientCommon.AppMutex.WinMutexProvider(process.ProcessName),
                new WinClientCommon.ProcessUtil.WinProcessValidator(process), Constants.APP_DATA_PATH,
                TimeSpan.FromMinutes(options.RestartSentinelTTLMin), false, typeof(DriveStart).Assembly.Location, new string[0]);
            Incidences = new IncidenceLogManager(SystemType.PC, Environment.OSVersion.ToString(), Environment.Version.ToString(),
                options.StorageProvider);

            // The client's NetworkAvailabilityTracker (a periodic tracker with WMI power events) over its socket decider,
            // pointed at the service stand-in on this machine.
            var network = new PeriodicAvailabilityTracker(new SocketConnectionAvailabilityDecider(Optional.Of("127.0.0.1"),
                    new Uri(ServiceStandIn.EnsureStarted()).Port, SocketConnectionAvailabilityDecider.DEFAULT_RETRY_STRATEGY,
                    Availability), Constants.NETWORK_CHECK_DELAY, Constants.NETWORK_CHECK_DELAY);
            Availability.Add(network);

            WorkDriveFramework.Initialize(SystemType.PC, options, restartManager, Incidences, Metrics, new MonoNativeOperations(),
                Notification, new List<LocalOnlyDecider>(), Availability, network, false,
                fm => DatabaseProviderFactory.CreateMetadataDbProvider(fm, TimeSpan.FromMinutes(options.ConnectionTtlInMinutes),
                    options.ConnectionPoolSize),
                fm => Path.Combine(Path.GetTempPath(), "workdrive-mount"),
                fm => new DedupingJournal(options.DedupingJournalCacheSize, fm, () => new DirectSqliteJournal(
                    DatabaseProviderFactory.CreateJournalDbProvider(Path.Combine(Constants.APP_DATA_PATH, "WorkDriveJournal.sqlite")),
                    options.CleanStart), Metrics),
                tracker => Tuple.Create(Optional.Of<IOrganizationInfoProvider>(new StaticOrganizationInfoProvider("acme", new Discovery())),
                    new List<IAuthCodeProvider>(), new List<IRefreshTokenProvider>()),
                true, out _, out OfflineMode, out UserInfo, out LogUploadClient, out StorageProvider, out _, out _, out _,
                out PathValidator, out NameValidator, out PathConverter, out _, out _, out _, out HardLinks, out _, out FetchFolders, out database, out _,
                out Permissions, out Journal, out _, out JournalReader, out Features, out TempFiles, out StatusMonitor);
        }

        public static string MyDocuments(string name) => Path.Combine(Constants.MY_DOCUMENTS_PATH, name);

        /// <summary>
        /// Writes a new file of the drive into the cache and journals its creation, as the create handler does.
        /// </summary>
        public void CreateFile(string relativePath, string content)
        {
            File.WriteAllText(PathConverter.ToFullPath(relativePath), content);
            long fileId = HardLinks.CreateHardLink(relativePath);
            Journal.AddEntry(new JournalEntry(Metrics.CreateReport("Create"), fileId, Actions.Create, relativePath, FileAttributes.Normal));
        }

        public void Dispose()
        {
            StatusMonitor.UnsubscribeAll();
            TempFiles.Dispose();
            Features.Dispose();
            JournalReader.Dispose();
            database.Dispose();
            Availability.Dispose();
        }

        /// <summary>
        /// Answers the discovery of an organization as its region.json would: it is in us-west-2.
        /// </summary>
        private class Discovery : IDiscoveryClient
        {
            public OrganizationInfo GetOrganizationInfo(string organizationName) => new OrganizationInfo(organizationName,
                RegionEndpoint.USWest2, OrganizationMetadataProvider.GetClientId(RegionEndpoint.USWest2),
                OrganizationMetadataProvider.GetRedirectUrl(organizationName));

            public RegistrationInfo GetRegistrationInfo(string registrationCode) => throw new NotSupportedException();
        }
    }

    /// <summary>
    /// The tray's notifications, recorded: the messages (the generic error pop-up included) and the icons.
    /// </summary>
    internal class RecordingNotification : ISystemNotification, IPopupSystemNotification, IIconSystemNotification
    {
        public readonly List<string> Messages = new List<string>();
        public readonly List<DriveIconStatus> Icons = new List<DriveIconStatus>();

        public void ShowNotification(string message) => Messages.Add(message);
        public void SetText(Optional<string> text) { }
        public void ShowGenericErrorMessagePopupNotification() => Messages.Add("generic error");
        public void SetIcon(DriveIconStatus status) => Icons.Add(status);
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 that answers each request with the current body, as the CDN serves the feature config
    /// and the kill switch page.
    /// </summary>
    internal class LocalServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        public volatile string Body = "";

        public LocalServer()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            // Ends when the listener is closed: GetContext throws.
            System.Threading.Tasks.Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerResponse response = listener.GetContext().Response;
                    byte[] bytes = Encoding.UTF8.GetBytes(Body);
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                    response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }
}
