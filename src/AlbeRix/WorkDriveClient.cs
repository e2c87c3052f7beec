/*
 * Starts a Windows desktop client that mounts a virtual drive backed by a storage provider, shows
 * a tray icon and serves an IPC endpoint for other processes. Main takes a single-instance mutex
 * through InitApplication, and run builds the metrics reporters, the auto-update check and the WPF
 * Application. run then queues CompleteInitialization on the thread pool while Main enters the
 * dispatcher loop. CompleteInitialization retries framework setup until it succeeds, wires the
 * file-system managers, favorites, log upload, IPC service and tray, and mountDrive starts the
 * timers and mounts the drive. The static Optional holders, the disposal list and the restart
 * flags are filled during startup and read by HandleAppShutdown, which runs at most once, either
 * after the loop ends or on an unhandled exception.
 */
using RenvaLia;
using RenvaLia.Cache;
using RenvaLia.Cache.Exceptions;
using RenvaLia.Data;
using RenvaLia.FeatureManager;
using RenvaLia.FeatureManager.FeatureFetcher;
using RenvaLia.FileSystem;
using RenvaLia.FileSystem.Close;
using RenvaLia.FileSystem.Create;
using RenvaLia.FileSystem.Delete;
using RenvaLia.FileSystem.Open;
using RenvaLia.FileSystem.Read;
using RenvaLia.FileSystem.RenameOrMove;
using RenvaLia.FileSystem.Util;
using RenvaLia.FileSystem.Write;
using RenvaLia.IPC;
using RenvaLia.Journal;
using RenvaLia.Logs;
using RenvaLia.Native;
using RenvaLia.Reference;
using RenvaLia.Search;
using RenvaLia.SelectiveSync;
using RenvaLia.Settings;
using RenvaLia.StatusMonitor;
using RenvaLia.StorageProvider;
using RenvaLia.StorageProvider.WorkDocs;
using RenvaLia.StorageProvider.WorkDocs.Auth;
using RenvaLia.StorageProvider.WorkDocs.Exceptions;
using RenvaLia.Sync;
using RenvaLia.TempFiles;
using RenvaLia.Restart;
using RenvaLia.Discovery;
using RenvaLia.Util;
using RenvaLia.Util.Net;
using RenvaLia.Validator;
using WinClientCommon.AppMutex;
using EvmeLor;
using EvmeLor.Windows;
using DordeLix.IPC;
using DordeLix.IPC.Client;
using DordeLix.IPC.Server;
using AlbeRix.AutoUpdate;
using AlbeRix.FileSystem;
using AlbeRix.IPC;
using AlbeRix.IPC.Server;
using AlbeRix.Logs;
using AlbeRix.Search;
using AlbeRix.Util;
using AlbeRix.View.InstallationSettings;
using AlbeRix.View.LandingPage;
using AlbeRix.View.SystemTray;
using AlbeRix.View.About;
using AlbeRix.WorkDocs.Auth;
using IxbeRex;
using IxbeRex.Assets;
using IxbeRex.AppMutex;
using IxbeRex.Exceptions;
using IxbeRex.IPC;
using IxbeRex.IPC.Client;
using IxbeRex.IPC.Service.MyBackup;
using IxbeRex.Metrics;
using IxbeRex.Native;
using IxbeRex.ProcessUtil;
using IxbeRex.Settings;
using IxbeRex.Settings.Machine;
using IxbeRex.SystemProperties;
using IxbeRex.User;
using IxbeRex.Util;
using CBFS_Connect;
using CommandLine;
using log4net;
using log4net.Config;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Amazon;
using Amazon.KeyManagementService;
using Amazon.Runtime;
using WinClientCommon;
using WinClientCommon.ProcessUtil;
using WinClientCommon.InstallationSettings;
using ToolStripItem = System.Windows.Forms.ToolStripItem;
using ToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;

namespace AlbeRix
{
    /// <summary>
    /// Used only through static members; every piece of shared state lives in static fields so that
    /// event handlers, timers and thread-pool work can reach it.
    /// </summary>
    class WorkDriveClient
    {
        /// <summary>
        /// The same value is handed to WorkDriveFramework.Initialize and to the journal recovery on
        /// logout, so both paths treat create/delete pairs the same way.
        /// </summary>
        public static readonly bool PerformCreateDeleteEliding = true;
        private static readonly ILog LOG = LogManager.GetLogger(typeof(WorkDriveClient));
        /// <summary>
        /// Starts during type initialization, before Main's body runs, so it measures from about
        /// process start. mountDrive uses it for the startup time, and HandleAppShutdown uses it
        /// for the stop durations.
        /// </summary>
        private static readonly Stopwatch SINCE_START = Stopwatch.StartNew();
        /// <summary>
        /// Null until run creates the Application. ExitApp treats null as exit requested before WPF
        /// was ready and calls Environment.Exit. The field is volatile because ExitApp can be
        /// called from timer, thread-pool and IPC threads.
        /// </summary>
        private static volatile Application mainApp;

        /// <summary>
        /// These placeholders record into a NullRecorder, so anything reported before run replaces
        /// them is dropped. Lambdas below read the static field at call time, so they pick up the
        /// real reporter once it has been assigned.
        /// </summary>
        private static IMetricsReporter metricsReporter = new MetricsReporter("", "", "", "", WinClientConstants.SYSTEM_TYPE, new NullRecorder());
        private static IMetricsReporter globalRegionMetricsReporter = new MetricsReporter("", "", "", "", WinClientConstants.SYSTEM_TYPE, new NullRecorder());

        /// <summary>
        /// These stay empty until the end of CompleteInitialization. HandleAppShutdown only touches
        /// them through IfPresent, so a shutdown during startup skips whatever was never built.
        /// </summary>
        private static Optional<IPCServer<IWDWinClientIPCService, int>> IpcServer = Optional.empty<IPCServer<IWDWinClientIPCService, int>>();
        private static Optional<IPCServiceHelper> IPCServiceHelper = Optional.empty<IPCServiceHelper>();

        private static Optional<Drive> Drive = Optional.empty<Drive>();
        private static Optional<IJournalReader> JournalReader = Optional.empty<IJournalReader>();
        private static Optional<IMetadataManager> MetadataManager = Optional.empty<IMetadataManager>();

        /// <summary>
        /// Assigned in InitApplication before any path that can call ReleaseMutex or
        /// HandleAppShutdown. Both use it to release the mutex and to relaunch the process.
        /// </summary>
        private static AppRestartManager restartManager;

        /// <summary>
        /// Collects timers, notifications, the tray manager and other components as they are
        /// created. HandleAppShutdown disposes all of them in one call, after the IPC server and
        /// the drive are stopped.
        /// </summary>
        private static readonly Disposal disposal = new Disposal();
        /// <summary>
        /// Gate counter for Functions.GatedAccessRun. HandleAppShutdown can be reached from Main
        /// after the loop ends and from the unhandled-exception handlers, and the gate lets only
        /// the first caller run the teardown.
        /// </summary>
        private static long shutdownInitiatedCount = 0;
        private static volatile RestartReason _restartApplicationReason;
        /// <summary>
        /// Set together only by RestartApp. ReleaseMutex and HandleAppShutdown read them on another
        /// thread after the dispatcher stops, which is why both fields are volatile.
        /// </summary>
        private static volatile Boolean _isRestartApplicationRequested = false;
        private static bool driveMounted = false;

        /// <summary>
        /// The lambda reads driveMounted each time it is called, so the login and organization UI
        /// providers see the current state rather than the value at construction (false).
        /// </summary>
        private static readonly Func<bool> driveHasMounted = () => driveMounted;

        /// <summary>
        /// WPF needs an STA thread. Main blocks in mainApp.Run until the dispatcher shuts down, and
        /// it always releases the app mutex afterwards, even if the loop or the teardown throws.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {

            /*force TLS1.2 as well*/
            WinClientCommon.SecurityProtocolUtils.AddTls12Support();

            // Runs before InitApplication so the default drive paths and the benchmark process
            // name are in place before any component reads them.
            SetupBenchmark(args);

            bool appStarted;
            using (Profiler.Measure("InitializeApplication"))
            {
                appStarted = InitApplication(args);
            }
            // This is false when another instance holds the mutex. In that case the mutex was
            // never taken here, so nothing is released.
            if (appStarted)
            {
                // When we complete the async portion of initialization, start the UI event loop
                // The Application instance will be ready at all times, before starting the UI event loop.
                // This will allow showing early notifications while the initialization proceeds
                try
                {
                    // Returns only after ExitApp calls InvokeShutdown on the dispatcher, or after
                    // WPF's own shutdown. CompleteInitialization runs concurrently on a pool
                    // thread and reaches the UI through the dispatcher.
                    mainApp.Run();
                    // An empty reason means a normal termination. If a crash handler already ran
                    // the teardown, the gate inside HandleAppShutdown turns this call into a
                    // no-op.
                    HandleAppShutdown(Optional.empty<object>());
                }
                finally
                {
                    // ReleaseMutex also relaunches the process when a restart was requested, so
                    // that step happens only after the teardown above has finished.
                    ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Points the benchmark paths at the default drive letter. For example, if that letter were
        /// W the documents path would be "W:\My Documents". OnBenchmarkReady later moves these
        /// paths to a different letter if the options name one.
        /// </summary>
        private static void SetupBenchmark(String[] args)
        {
            var drivePath = WinClientConstants.DEFAULT_DRIVE_LETTER + ":\\";
            Benchmark.IsWindows = true;
            Benchmark.DriveMyDocumentPath = Path.Combine(drivePath, "My Documents");
            Benchmark.DriveSharedWithMePath = Path.Combine(drivePath, "Shared With Me");
            Benchmark.DriveCachePath = Path.Combine(IxbeRex.Constants.CACHE_DATA_PATH, "cache");
            Benchmark.DriveLogFilePath = IxbeRex.Constants.LOGS_PATH;
            Benchmark.ShellHelper = new BenchmarkShellHelper();

            bool benchmarkEnabled;
            // Parses the command-line args and reports through the out parameter whether benchmark
            // mode is on. Only then is the running executable registered as a user-action process.
            BenchmarkSetup.Instance.Setup(args, out benchmarkEnabled);
            if (benchmarkEnabled)
            {
                // Builds the entry executable's file name with a leading separator, for example
                // "\client.exe". The Contains check keeps the list free of duplicates.
                var exeName = $"{Path.DirectorySeparatorChar}{Path.GetFileName(Assembly.GetEntryAssembly().Location)}";

                if (!WinClientNativeOperations.USER_ACTION_PROCESS_NAMES.Contains(exeName))
                {
                    WinClientNativeOperations.USER_ACTION_PROCESS_NAMES.Add(exeName);
                }
            }
        }

        /// <summary>
        /// Runs on the pool thread after CompleteInitialization returns, including its early
        /// returns. It does nothing when no benchmark cases were loaded.
        /// </summary>
        private static void OnBenchmarkReady(WinClientOptions options)
        {
            IBenchmarkExecutor benchmarkExecutor = Benchmark.DefaultExecutor;
            var benchmarkCases = benchmarkExecutor.BenchmarkCases;

            if (benchmarkCases.Count > 0)
            {
                // Only the first case decides whether application metrics are mirrored into the
                // benchmark executor. Each metric added to the reporter is then forwarded with its
                // name, method, values and unit.
                if (benchmarkCases[0] is BaseBenchmarkCase benchmarkCase && (benchmarkCase.LogApplicationMetric))
                {
                    metricsReporter.MetricAdded = (Metric metric) => { benchmarkExecutor.ApplicationMetricAdded?.Invoke(metric.MetricName, metric.Dimensions.MethodName, metric.Values, metric.Unit); };
                }

                // Goes the other way: durations measured by the benchmark are recorded into the
                // application's metrics reporter.
                benchmarkExecutor.BenchmarkMetricAdded += (metricName, methodName, duration, properties)
                    => metricsReporter.RecordDuration(methodName, metricName, duration, properties);
                if (options.DriveLetter != null)
                {
                    // The benchmark paths are rebuilt only when the configured letter differs from
                    // the default. Otherwise the paths set in SetupBenchmark stay as they are.
                    if (options.DriveLetter.Value != WinClientConstants.DEFAULT_DRIVE_LETTER[0])
                    {
                        var drivePath = options.DriveLetter.Value + ":\\";
                        Benchmark.DriveMyDocumentPath = Path.Combine(drivePath, "My Documents");
                        Benchmark.DriveSharedWithMePath = Path.Combine(drivePath, "Shared With Me");
                    }
                }
                // Execute benchmark cases if the Benchmark flag is enabled.
                benchmarkExecutor.RunBenchmarkCases();
            }
        }

        /// <summary>
        /// Configures log4net first so that everything after it is logged. It returns true only
        /// when the mutex was taken and run finished without throwing. It returns false when
        /// another instance is running outside dev mode, and it throws in dev mode.
        /// </summary>
        public static bool InitApplication(string[] args)
        {
            XmlConfigurator.Configure();
            LOG.Info($"Starting {"DranoRel"}, version: {Constants.VERSION}-{Constants.BUILD_TYPE.Description()}...");

            var exePath = Assembly.GetEntryAssembly().Location;

            var installationSettings = new JsonWriteableInstallationSettings(WinClientConstants.INSTALLATION_SETTINGS_FILE_PATH);
            LOG.Debug($"Installation SiteId:::::: {installationSettings.SiteId}");
            LOG.Debug($"Installation DriveLetter: {installationSettings.DriveLetter}");

            // Options are built from the command line and the installation settings file, so a
            // value can come from either source.
            var options = new WinClientOptions(args, installationSettings);

            var process = Process.GetCurrentProcess();
            // Best effort: a failure to write these HKCU values is logged at Debug and startup
            // continues. The keys are created volatile, so Windows does not keep them past the
            // current session.
            try
            {
                var executableName = System.IO.Path.GetFileName(process.MainModule.FileName);
                Registry.CurrentUser.CreateSubKey(Constants.REGISTRY_KEY_IE_FEATURE_BROWSER_EMULATION, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.Volatile)
                    .SetValue(executableName, 11000, RegistryValueKind.DWord);
                Registry.CurrentUser.CreateSubKey(Constants.REGISTRY_KEY_IE_FEATURE_96DPI_PIXEL, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.Volatile)
                    .SetValue(executableName, 1, RegistryValueKind.DWord);
            }
            catch (Exception)
            {
                LOG.Debug("Failed to write FEATURE_* registry keys for WebBrowser integration to HKCU");
            }

            // The mutex is named after the process name, so a second launch of the same executable
            // competes for it.
            var appMutexProvider = new WinMutexProvider(process.ProcessName);
            var processValidator = new WinProcessValidator(process);

            // The restart manager keeps the exe path and the original args so it can relaunch the
            // process with the same arguments. The sentinel TTL is given in minutes, and
            // RestartApp defaults to false when the option is absent.
            restartManager = new AppRestartManager(appMutexProvider,
                processValidator,
                Constants.APP_DATA_PATH,
                TimeSpan.FromMinutes(options.RestartSentinelTTLMin),
                options.RestartApp ?? false, 
                exePath, 
                args);

            var incidenceLogManager = new IncidenceLogManager(
                WinClientConstants.SYSTEM_TYPE,
                WinClientConstants.OS_VERSION,
                WinClientConstants.DOT_NET_VERSION.ToString(),
                options.StorageProvider);

            // Waits up to RestartAppWaitSec seconds for the mutex. This gives an instance that is
            // exiting for a restart time to let go of it.
            if (restartManager.TakeAppMutex(TimeSpan.FromSeconds(options.RestartAppWaitSec)))
            {
                try
                {
                    // run returns once async initialization has been queued, so true means the UI
                    // loop can start. It does not mean the drive is mounted.
                    run(options, exePath, restartManager, incidenceLogManager);
                    return true; // app has started running
                }
                catch (Exception)
                {
                    // Since we error out here, app will not start running. Hence we release the mutex
                    ReleaseMutex();
                    // The mutex is released before rethrowing so a later launch is not blocked by
                    // this failed start.
                    throw;
                }
            }
            else
            {
                if (options.IsDev)
                {
                    throw new Exception("Unable to start drive because an instance is already running");
                }
                else
                {
                    // Attempt to find the mount drive so we can launch it, otherwise return false to kill the client
                    var mountDrive = Path.GetPathRoot((options.DriveLetter != null ? $"{options.DriveLetter}:" : $"{WinClientConstants.DEFAULT_DRIVE_LETTER}:") + Path.DirectorySeparatorChar);
                    var mountIsPresent = System.IO.Directory.Exists(mountDrive);
                    
                    LOG.Info($"Another instance of WorkDrive is already running. It is {(mountIsPresent ? $"mounted at {mountDrive}" : "not mounted.")}");
                    if (mountIsPresent)
                    {
                        // Hands the drive root to the shell so the user sees the running
                        // instance's drive. The method then returns false and this process ends
                        // without starting the UI.
                        System.Diagnostics.Process.Start(mountDrive);
                    }
                    return false; // app has not started running
                }
            }
        }

        /// <summary>
        /// The mutex is released before RestartApplicationIfNeeded so the relaunched process can
        /// take it. Without a restart request, the release message records a normal exit.
        /// </summary>
        private static void ReleaseMutex()
        {
            if (_isRestartApplicationRequested)
            {
                string message = $"Restart application requested. Reason: {_restartApplicationReason}";
                LOG.Info(message);
                restartManager.ReleaseAppMutex(message);
                restartManager.RestartApplicationIfNeeded(_restartApplicationReason);
                return;
            }

            restartManager.ReleaseAppMutex("Normal application exit");
        }

        /// <summary>
        /// Runs on the main STA thread before the dispatcher loop starts. It creates the
        /// Application there so that mainApp.Dispatcher belongs to the main thread.
        /// </summary>
        private static void run(WinClientOptions options, string exePath, AppRestartManager appRestartManager, IncidenceLogManager incidenceLogManager)
        {
            // report metrics to the Winforms client metrics endpoint in Metrics Service
            metricsReporter = MetricsHelper.CreateMetricsReporter(Constants.WIN_METRICS_SERVICE_NAME,
                Constants.VERSION.ToString(), WinClientConstants.OS_VERSION,
                WinClientConstants.SYSTEM_TYPE, WinClientConstants.DOT_NET_VERSION.ToString(), Constants.METRICS_REPORTING_PERIOD, options.IsDev, out var metricsTimerFactory);
            globalRegionMetricsReporter = MetricsHelper.CreateMetricsReporter(Constants.WIN_METRICS_SERVICE_NAME,
                Constants.VERSION.ToString(), WinClientConstants.OS_VERSION,
                WinClientConstants.SYSTEM_TYPE, WinClientConstants.DOT_NET_VERSION.ToString(), Constants.METRICS_REPORTING_PERIOD, options.IsDev, out var globalRegionMetricsTimerFactory);

            // updateAvailable decides whether the rest of startup runs: when an update is
            // reported, only the tray notification is shown and CompleteInitialization is never
            // queued.
            var autoUpdate = AutoUpdateSingletonFactory.CreateAndCheckForUpdates(options, 
                AutoUpdate_UpdateAvailable, AutoUpdate_Cancelled, metricsReporter, out bool updateAvailable);

            // These are declared before the handler so the lambda can capture them. Until they are
            // assigned, the ?. calls in the handler skip the notifications.
            WindowsTraySystemNotification winSystemNotification = null;
            SystemPopupNotificationObserver systemPopupNotificationObserver = null;

            // This handler logs the error, stores the crash message for the next start, writes an
            // incidence log and shows a tray warning. mountDrive later adds a second handler that
            // starts the teardown.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(
                (sender, exceptionArgs) =>
                {
                    var exception = exceptionArgs.ExceptionObject as Exception;
                    if (exception is ECBFSConnectError)
                    {
                        // Wraps the driver error with a note, and the original stays reachable as
                        // InnerException.
                        exception = new Exception("Ignore this wrapping exception, the real exception was", exception);
                    }
                    else if (exception is ErrorSavingSettingsException)
                    {
                        // To give the user a hint about the failure, we show a popup notification
                        // that includes the HRESULT error code of the exception or of its cause.

                        if (exception.InnerException != null)
                        {
                            // The HRESULT is shown as eight hex digits. For example, -2147024891
                            // is formatted as " 0x80070005". The inner exception's code is
                            // preferred when there is one.
                            winSystemNotification?.ShowNotification(StringResources.SysTray_Notification_Error_Saving_Settings
                                + $" 0x{exception.InnerException.HResult:X8}", Constants.SHOW_NOTIFICATION_WITH_DELAY);
                        }
                        else
                        {
                            winSystemNotification?.ShowNotification(StringResources.SysTray_Notification_Error_Saving_Settings
                                + $" 0x{exception.HResult:X8}", Constants.SHOW_NOTIFICATION_WITH_DELAY);
                        }

                    }

                    // exception is null when the thrown object is not an Exception, so only the
                    // sender is logged.
                    if (exception != null)
                    {
                        LOG.Error("Unhandled exception raised by " + sender, exception);
                    }
                    else
                    {
                        LOG.Error("Unhandled exception raised by " + sender);
                    }

                    // The stored message is what StartingAfterACrash returns on the next launch,
                    // and it drives the crash log upload in CompleteInitialization.
                    appRestartManager.StoreCrashFailureMsg(exception);

                    incidenceLogManager.LogIncidence(exception);

                    winSystemNotification?.ShowNotification(StringResources.SysTray_Notification_UnexpectedError);
                });

            // Migrate existing app/settings upon app upgrade (before we call InitializeFramework)
            new SettingsMigrationHelper(options).MigrateAllSettings();

            // We use the main application class for some events and async communication with the main dispatcher (I.E. Application.Current.Dispatcher)
            mainApp = new Application();

            // Work passed to this executor runs on the main dispatcher. CompleteInitialization
            // uses it for every window and menu it creates from the pool thread.
            ITaskExecutor taskExecutor = new MainDispatcherTaskExecutor(mainApp.Dispatcher);
            winSystemNotification = disposal.Add(new WindowsTraySystemNotification(taskExecutor, metricsReporter));
            // Popup notifications for drive status are throttled to at most one per
            // MaxPopupNotifyIntervalMin minutes.
            systemPopupNotificationObserver = disposal.Add(new SystemPopupNotificationObserver(metricsReporter, winSystemNotification, TimeSpan.FromMinutes(options.MaxPopupNotifyIntervalMin)));
            winSystemNotification.Show();

            if (updateAvailable)
            {
                winSystemNotification.ShowNotification(StringResources.SysTray_Notification_SoftwareUpdate, Constants.SHOW_NOTIFICATION_WITH_DELAY);
            }
            else
            {
                // With explicit shutdown, closing the login or landing windows does not end
                // mainApp.Run. Only ExitApp's InvokeShutdown does.
                mainApp.ShutdownMode = ShutdownMode.OnExplicitShutdown;

                // Initialization runs on a pool thread so Main can start the dispatcher loop at
                // once. If CompleteInitialization throws, the exception escapes the pool thread
                // and reaches the UnhandledException handlers.
                ThreadPool.QueueUserWorkItem(delegate
                {                    
                    using (Profiler.Measure("CompleteInitialization"))
                    {
                        CompleteInitialization(options,
                          appRestartManager,
                          incidenceLogManager,
                          autoUpdate,
                          winSystemNotification,
                          systemPopupNotificationObserver,
                          taskExecutor, metricsTimerFactory, globalRegionMetricsTimerFactory, exePath);
                    }

                    // This is reached after CompleteInitialization returns, whether it mounted the
                    // drive or returned early.
                    OnBenchmarkReady(options);
                });
            }
        }

        /// <summary>
        /// Builds every component and then mounts the drive. It returns early without mounting when
        /// login is cancelled, the user is inactive or an update is being installed. The statics
        /// for shutdown are published near the end, only after all parts exist.
        /// </summary>
        private static void CompleteInitialization(WinClientOptions options,
            AppRestartManager appRestartManager,
            IncidenceLogManager incidenceLogManager,
            AutoUpdateSingleton autoUpdate,
            IWindowsSystemNotification winSystemNotification,
            IWDObserver<DriveStatus> systemPopupNotificationObserver,
            ITaskExecutor executor,
            Func<IList<Timer>> metricsTimerFactory,
            Func<IList<Timer>> globalRegionMetricsTimerFactory,
            string exePath)
        {
            winSystemNotification.SetText(Optional.Of(StringResources.SysTray_Status_Initializing));
            // Until initialization finishes, the tray shows "initializing" and offers only Exit.
            winSystemNotification.SetContextMenu(new List<ToolStripItem>
                                            {
                                                 new ToolStripMenuItem(StringResources.SysTray_Menu_Exit, null, (c, d) => { ExitApp(); })
                                            });

            // Setup metrics in a pattern similar to the other methods
            disposal.AddAll(metricsTimerFactory.Invoke());
            disposal.AddAll(globalRegionMetricsTimerFactory.Invoke());

            /*------------------------------
             | Add a running timer that captures current process level info
            \------------------------------*/
            MetricsReport processMetricsReport = metricsReporter.CreateReport("Process");
            // Process-level sensors report through the "Process" report, and their timers are
            // disposed at shutdown.
            disposal.AddAll(SensorFactory.Create(processMetricsReport, Process.GetCurrentProcess().ProcessName, WinClientConstants.PERFORMANCE_COUNTERS));

            // The framework calls this with its feature manager to get the mount path. If the
            // user-controlled letter feature is on and the configured letter is taken, the
            // settings window is shown and a letter chosen there replaces options.DriveLetter.
            Func<IFeatureManager, string> featureFetcherDriveLetterPath = (fm) =>
            {
                if (fm.IsFeatureEnabled(FeatureName.UserControllingDriveLetter) &&
                    !DefaultDriveLetterValidation.INSTANCE.IsDriveLetterAvailable(options.DriveLetter))
                {
                    // Show popup for user to select new drive letter
                    executor.Execute(() =>
                    {
                        InstallationSettingsView.ShowWindow(metricsReporter);
                    });

                    if (AppSettings.UserDriveLetter != null)
                    {
                        options.DriveLetter = AppSettings.UserDriveLetter;
                    }
                }

                // The path is just the letter and a colon. For example, letter Y gives "Y:", and
                // without a configured letter the default letter is used.
                String localFeatureFetcherDriveLetterPath = (options.DriveLetter != null ? $"{options.DriveLetter}:" : $"{WinClientConstants.DEFAULT_DRIVE_LETTER}:");
                // If the letter is still taken, this shows an error and starts exit. It returns
                // anyway, and the path is still handed back to the framework.
                ValidateMountPointOrExit(localFeatureFetcherDriveLetterPath);

                return localFeatureFetcherDriveLetterPath;
            };

            IxbeRex.Native.INativeOperations nativeOperations = new WinClientNativeOperations(winSystemNotification);

            // These stopwatches are handed to the login and organization UI providers. Their total
            // is later subtracted from the startup time so that time spent in those windows is not
            // counted.
            Stopwatch timeSpentOnOrgInfoUICounter = new Stopwatch();
            Stopwatch timeSpentOnLoginUICounter = new Stopwatch();

            // will let us know if client is completely offline - no network or no Cloud service available
            var aggregatedAvailabilityTracker = new AggregatedAvailabilityTracker();

            // The framework calls this factory with its availability tracker each time it
            // initializes, so every retry of the loop gets fresh providers.
            Func<IAvailabilityTracker, Tuple<Optional<IOrganizationInfoProvider>, List<IAuthCodeProvider>, List<IRefreshTokenProvider>>> infoAndAuthTokenProvider =
                (IAvailabilityTracker tracker) =>
                {
                    return GetOrganizationInfoProviderAndAuthCodeProvider(
                        options,
                        executor,
                        timeSpentOnOrgInfoUICounter,
                        timeSpentOnLoginUICounter,
                        metricsReporter,
                        tracker);
                };

            List<LocalOnlyDecider> localOnlyDeciders = new List<LocalOnlyDecider>();

            // The socket decider consults the aggregated tracker, and the network tracker is then
            // added to that same aggregate. The aggregate also serves as the overall offline
            // signal for sensors, the tray and the log upload.
            var socketConnectionAvailabilityDecider = new SocketConnectionAvailabilityDecider(aggregatedAvailabilityTracker);
            var networkAvailabilityTracker = new NetworkAvailabilityTracker(
                    metricsReporter,
                    socketConnectionAvailabilityDecider,
                    Constants.NETWORK_CHECK_DELAY, Constants.NETWORK_CHECK_DELAY, Constants.SUSPEND_RESUME_TIMEOUT);

            aggregatedAvailabilityTracker.Add(networkAvailabilityTracker);
            IStorageProvider storageProvider;
            ManualSwitchAvailabilityTracker offlineModeTracker;
            IFavoriteDataManager favoriteDataManager;
            GarbageCollector garbageCollector;
            IFeatureManager featureManager;
            UserInfo userInfo;
            Optional<IPelriLio> logWDClient;
            JournalChangeReferenceManager referenceManager;
            IReferenceManager<Int64> referenceManagerLong;
            LockManager lockManager;
            PathValidator pathValidator;
            IResourceNameValidator resourceValidator;
            IPathConverter pathConverter;
            IFileRecoverManager fileRecoverManager;
            IAsyncFetchFolderManager asyncFetchFolderManager;
            IDatabaseProvider databaseProvider;
            IHardLinkManager hardLinkManager;
            ICacheManager cacheManager;
            IMetadataManager metadataManager;
            IPermissionsManager permissionsManager;
            IJournal journal;
            Func<Timer> dbMaintenanceTimerFactory;
            IJournalReader journalReader;
            ITempFilesManager tempFilesManager;
            DriveStatusMonitor statusMonitor;
            string drivePath;
            CachedEntity<UserProfile> cachedUserProfile;
            FileSystemReferenceHelper fileSystemReferenceHelper;
            UpdateMetadataHelper updateMetadataHelper;
            OpenFileOrFolderManager openFileOrFolderManager;
            CreateFileOrFolderManager createFileOrFolderManager;
            CloseFileOrFolderManager closeFileOrFolderManager;
            WriteFileManager writeFileOrFolderManager;
            ReadFileManager readFileOrFolderManager;
            DeleteFileOrFolderManager deleteFileOrFolderManager;
            RenameOrMoveFileOrFolderManager renameOrMoveFileOrFolderManager;
            string volumeLabel;
            string virtualDisk;
            Drive driveLocal;
            IFavoriteResourceRefresherStorage favoritesRefresherStorage;
            IFavoriteResourceRefresher favoriteResourceRefresher;
            Func<Timer> favRefresherTimerFactory;
            Func<bool> syncFavoritesToggleFunc;
            ToolStripMenuItem syncFavoritesToggleMenuItem;
            Func<bool> isSyncingFavoritesInitiallyEnabled;
            Func<bool> offlineModeToggleFunc;
            ToolStripMenuItem offlineModeToggleMenuItem;
            string myBackupAppPath;
            IIPCOperationInvoker<IBackupWinClientIPCService> backupOperationInvoker;
            IPCServiceHelper ipcServiceHelper;
            IPCServer<IWDWinClientIPCService, int> ipcServer;
            WDWinClientIPCService service;
            Func<Timer> gcTimerFactory;
            Optional<MetricsLogUploader> metricsLogUploader;
            SelectiveSyncManager selectiveSyncManager;

            // create and initialize all components including StorageProvider specific ones (auth stuff + resource service client + availability tracker, cache manager)
            while (true)
            {
                try
                {
                    WorkDriveFramework.Initialize(
                        WinClientConstants.SYSTEM_TYPE,
                        options,
                        appRestartManager,
                        incidenceLogManager,
                        metricsReporter,
                        nativeOperations,
                        winSystemNotification,
                        localOnlyDeciders,
                        aggregatedAvailabilityTracker,
                        networkAvailabilityTracker,
                        false,
                        (fm) => DatabaseProviderFactory.CreateMetadataDbProvider(fm, TimeSpan.FromMinutes(options.ConnectionTtlInMinutes), options.ConnectionPoolSize),
                        featureFetcherDriveLetterPath,
                        (fm) => CreateJournal(options, fm),
                        infoAndAuthTokenProvider,
                        PerformCreateDeleteEliding,
                        out drivePath,
                        out offlineModeTracker,
                        out userInfo,
                        out logWDClient,
                        out storageProvider,
                        out referenceManager,
                        out referenceManagerLong,
                        out lockManager,
                        out pathValidator,
                        out resourceValidator,
                        out pathConverter,
                        out metadataManager,
                        out favoriteDataManager,
                        out garbageCollector,
                        out hardLinkManager,
                        out fileRecoverManager,
                        out asyncFetchFolderManager,
                        out databaseProvider,
                        out cacheManager,
                        out permissionsManager,
                        out journal,
                        out dbMaintenanceTimerFactory,
                        out journalReader,
                        out featureManager,
                        out tempFilesManager,
                        out statusMonitor);

                    // Break out of while loop if initialization is successful
                    break;
                }
                catch (UnableToCleanWorkingDirectoryException)
                {
                    // A working directory that cannot be cleaned is fatal: the user is told, and
                    // the exception propagates as an unhandled exception.
                    winSystemNotification.ShowNotification(StringResources.SysTray_Notification_UnableToCleanAppDataDir);
                    throw;
                }
                catch (NoNetworkAvailableException)
                {
                    winSystemNotification.SetText(Optional.Of(StringResources.SysTray_Status_Waiting_On_Internet));
                    // Waits NETWORK_CHECK_DELAY before running the whole framework initialization
                    // again. There is no retry limit.
                    Thread.Sleep(Constants.NETWORK_CHECK_DELAY);
                    continue;
                }
                catch (AggregateException e)
                {
                    // Flattened so that nested aggregates are checked as well. The first match
                    // decides the outcome: a cancelled login returns without mounting and leaves
                    // the tray with its Exit item, and an inactive user gets a message box and the
                    // app exits.
                    foreach (Exception ex in e.Flatten().InnerExceptions)
                    {
                        if (ex is LoginCanceledException)
                        {
                            // Obviously, there isn't any reason to show a crash if the user canceled the auth process.
                            return;
                        }

                        if (ex is UserNotActiveException)
                        {
                            LOG.Error(ex.Message, e);
                            MessageBox.Show(StringResources.InActive_WorkDocs_User_Exception_Message, StringResources.Error_Label, MessageBoxButton.OK, MessageBoxImage.Error);
                            ExitApp();
                            return;
                        }
                    }
                    // Aggregates holding neither of those exceptions are rethrown unchanged.
                    throw;
                }
            }

            // The popup observer starts following drive status only after the framework has
            // created the status monitor.
            systemPopupNotificationObserver.Register(statusMonitor);
            if (featureManager.IsFeatureEnabled(FeatureName.SetHandleDispatcherRequestProcessingFailureToThrow))
            {
                // Runs through RunSafely, so a failure of the reflection change does not stop
                // startup.
                Functions.RunSafely(() => { SetHandleDispatcherRequestProcessingFailureToThrow(); }, true);
            }

            /*------------------------------
             * We register featureManager with disposal just so it can be disposed when the app is shut down.
             \------------------------------*/
            disposal.Add(featureManager);

            // We register temporary files manager with disposal to clean its assetts when the app is shut down.
            disposal.Add(tempFilesManager);

            // Capture the time the login and org providers were active and running UI
            TimeSpan cumulativeTimeUIWasUsed = TimeSpan.Zero;
            // UI time is subtracted only for the WorkDocs provider, because only that provider
            // creates the UI providers that run these stopwatches. Other providers keep zero.
            if (options.StorageProvider == StorageProviderType.WorkDocs)
            {
                cumulativeTimeUIWasUsed = timeSpentOnOrgInfoUICounter.Elapsed + timeSpentOnLoginUICounter.Elapsed;
            }

            // Log machine/version and user info in calls for auto update reporting
            if (autoUpdate != null)
            {
                if (userInfo.OrganizationName.HasValue)
                {
                    // The auto-updater receives a SHA-256 hash of the organization name rather
                    // than the name itself.
                    autoUpdate.Organization = Files.getHashSha256(userInfo.OrganizationName.Value);
                }
                autoUpdate.Region = userInfo.Region.ToString();
            }

            // A second update check runs now that user information is known. When it downloads and
            // installs an update, startup stops before the drive is mounted.
            if (autoUpdate != null && autoUpdate.DownloadAndInstallUpdateIfAvailable())
            {
                LOG.Info("Aborting application startup, incoming update");
                return;
            }
            var globalPerformanceReporter = globalRegionMetricsReporter.CreateReport("OS");
            var globalSessionReporter = globalRegionMetricsReporter.CreateReport("DotNetFrameworkVersion");
            disposal.AddAll(new Timer[]
            {
                // Register user counts instrumentation
                SensorFactory.CreateUserCount(processMetricsReport, userInfo),
                // Register disk usage instrumentation
                SensorFactory.CreateDiskUsage(processMetricsReport, options.LongPathSupportedFeature, pathConverter, metadataManager),
                // Register availability instrumentation
                SensorFactory.CreateAvailability(processMetricsReport, aggregatedAvailabilityTracker),
                SensorFactory.CreateOsVersion(globalPerformanceReporter, WinClientConstants.OS_VERSION),
                SensorFactory.CreateDotNetVersion(globalSessionReporter, WinClientConstants.DOT_NET_VERSION.ToString())
            });

            Optional<ISearchController> searchController = Optional.Empty<ISearchController>();

            // Search exists only when enabled. Without a provider-side search, it runs on
            // NullSearchProvider. Otherwise the service search is combined with the cache manager,
            // which is used as a local search provider.
            if (options.EnableSearch)
            {
                /* Create the search procider composite */
                ISearchProvider compoundSearchProvider = NullSearchProvider.INSTANCE;
                if (storageProvider.SearchProvider.HasValue)
                {
                    compoundSearchProvider = new CompoundSearchProvider(storageProvider.SearchProvider.Value, (ISearchProvider)cacheManager, metricsReporter, featureManager);
                }

                searchController = Optional.Of(disposal.Add<ISearchController>(
                    new SearchController(pathConverter,
                                        compoundSearchProvider,
                                        executor,
                                        featureManager)));
            }

            // The profile is refreshed after UserProfileTimeToLiveMin minutes through the default
            // read retry strategy. When a refresh fails, the previous value is kept, but a failure
            // with no previous value is rethrown.
            cachedUserProfile = new CachedEntity<UserProfile>(TimeSpan.FromMinutes(options.UserProfileTimeToLiveMin),
               (UserProfile currentValue) =>
               {
                   try
                   {
                       return RetryStrategies.DEFAULT_READ_RETRY_STRATEGY.Call
                           (() => storageProvider.GetUserProfile());
                   }
                   catch (Exception e)
                   {
                       LOG.Error($"Failed to acquire the user profile from service", e);
                       if (currentValue == null)
                       {
                           throw;
                       }
                       return currentValue;
                   }
               });

            // Forces the first fetch now, so startup fails here if the profile cannot be obtained
            // even once.
            var userProfile = cachedUserProfile.Value;

            // The reference helper and the metadata helper are shared by several operation
            // managers below, so those managers see the same references and metadata updates.
            fileSystemReferenceHelper = new FileSystemReferenceHelper(featureManager, hardLinkManager, referenceManagerLong);

            updateMetadataHelper = new UpdateMetadataHelper(pathConverter, metadataManager, nativeOperations);

            // Initialize filesytem manager and then mount drive
            openFileOrFolderManager = new OpenFileOrFolderManager(pathConverter, nativeOperations, permissionsManager, fileSystemReferenceHelper, metadataManager, featureManager, referenceManager);
            createFileOrFolderManager = new CreateFileOrFolderManager(pathValidator, resourceValidator, permissionsManager, tempFilesManager, hardLinkManager, journal, fileSystemReferenceHelper);
            closeFileOrFolderManager = new CloseFileOrFolderManager(fileSystemReferenceHelper);
            writeFileOrFolderManager = new WriteFileManager(pathConverter, cacheManager, permissionsManager, journal, fileSystemReferenceHelper, updateMetadataHelper, nativeOperations);
            readFileOrFolderManager = new ReadFileManager(pathConverter, asyncFetchFolderManager, featureManager);
            deleteFileOrFolderManager = new DeleteFileOrFolderManager(journal, pathConverter, permissionsManager, metadataManager);
            renameOrMoveFileOrFolderManager = new RenameOrMoveFileOrFolderManager(journal, pathConverter, hardLinkManager, metadataManager, nativeOperations, permissionsManager, pathValidator, resourceValidator, fileSystemReferenceHelper, updateMetadataHelper, featureManager);

            volumeLabel = options.VolumeLabel;
            // Combines the Windows user name with the organization name, or with "Drive" when
            // there is none. For example, user "user1" without an organization gives
            // "user1-Drive".
            virtualDisk = Environment.UserName + "-" + (userInfo.OrganizationName.ValueOrDefault("Drive"));
            FileSystemManager fileSystem = new FileSystemManager(Constants.CACHE_DATA_PATH, WinClientConstants.SKIP_FETCH_PARENT_FOLDER_FOR_PATHS,
                    pathConverter, asyncFetchFolderManager, nativeOperations, cacheManager, pathValidator,
                    metadataManager, permissionsManager, garbageCollector, cachedUserProfile, metricsReporter, volumeLabel, virtualDisk,
                    aggregatedAvailabilityTracker,
                    featureManager, options.StorageProvider, openFileOrFolderManager, createFileOrFolderManager, closeFileOrFolderManager, writeFileOrFolderManager,
                    readFileOrFolderManager, deleteFileOrFolderManager, renameOrMoveFileOrFolderManager);

            var maxPathComponentLength = options.MaxPathComponentLength.Value;

            // The drive is only constructed here. mountDrive mounts it after the timers and
            // handlers are in place.
            driveLocal = new Drive(fileSystem, asyncFetchFolderManager, "DranoRel", "CBFS_RUNTIME_LICENSE_KEY_PLACEHOLDER", drivePath, maxPathComponentLength);

            IFavoriteResourceRefresherStorage favoriteRefresherStateStorage;
            // With the persist feature on, refresher state lives in a JSON file under the cache
            // path and survives restarts. Otherwise it is held in memory only.
            if (featureManager.IsFeatureEnabled(FeatureName.PersistFavoritesData))
            {
                favoriteRefresherStateStorage = new FavoriteResourceRefresherStoragePersistedJson(Path.Combine(Constants.CACHE_DATA_PATH, "favorite-resource-refresher.json"));
            }
            else
            {
                favoriteRefresherStateStorage = new FavoriteResourceRefresherStorageInMemory();
            }

            favoritesRefresherStorage = favoriteRefresherStateStorage;
            // Blocking load of favorite resource refresh storage
            favoritesRefresherStorage.PreLoadFromLocalStorage();

            favoriteResourceRefresher = new FavoriteResourceRefresher(favoriteDataManager, storageProvider, cacheManager, cachedUserProfile, metricsReporter, favoritesRefresherStorage);
            var favRefresherPeriod = TimeSpan.FromMinutes(options.FavoriteRefreshPeriodMin);
            // The timer first fires 30 seconds after mountDrive creates it, then repeats every
            // FavoriteRefreshPeriodMin minutes. Each run calls RefreshResources(false).
            favRefresherTimerFactory = () =>
            {
                LOG.Info($"Scheduling favorite resources refresh every { favRefresherPeriod.TotalMinutes } minutes");
                return new Timer((state) => favoriteResourceRefresher.RefreshResources(false),
                    null, TimeSpan.FromSeconds(30), favRefresherPeriod);
            };

            ILogsUploadOrchestratorWithView logsOrchestratorWithView = null;
            // Log upload exists only when the framework returned a log client. Everything else
            // that uploads logs checks for null or an empty Optional.
            if (logWDClient.HasValue)
            {
                logsOrchestratorWithView = disposal.Add(createLogsUploadOrchestrator(featureManager, logWDClient.Value, aggregatedAvailabilityTracker, userInfo, executor, metricsReporter));
            }

            /*------------------------------
             * Upload logs after a crash
            \------------------------------*/
            if (logsOrchestratorWithView != null && appRestartManager.StartingAfterACrash(out string crashFailureMsg))
            {
                if (options.LogUploadOnCrash)
                {
                    if (Constants.BUILD_TYPE.Equals(BuildType.PENTEST) || Constants.BUILD_TYPE.Equals(BuildType.PROD))
                    {
                        if (userInfo.OrganizationName.HasValue)
                        {
                            if (string.Equals(userInfo.OrganizationName.Value, "amazon"))
                            {
                                // The crash message is deleted before the background upload
                                // starts, so an upload that fails is not tried again on the next
                                // start.
                                appRestartManager.DeleteCrashFailureMsg();

                                Task.Factory.StartNew(() =>
                                {
                                    try
                                    {
                                        LOG.Info("Uploading application logs after a crash...");
                                        string content = JsonConvert.SerializeObject(
                                            new Feedback("Crash-Amzn", crashFailureMsg, 5, WinClientConstants.SYSTEM_TYPE.ToString()), Formatting.Indented);
                                        // The upload runs on a separate task, so startup continues
                                        // at once, and failures are only logged.
                                        logsOrchestratorWithView.UploadLogs(content, new List<string>(){});
                                    }
                                    catch (Exception e)
                                    {
                                        LOG.Error("Failed to upload logs after crash", e);
                                    }
                                });
                            }
                        }
                    }
                }
            }

            /*---------------------------------------------------------------
             | Once we have the whole thing instantiated, we can then build the main metrics report to pass to mountDrive method
            ---------------------------------------------------------------*/
            MetricsReport mainReport = metricsReporter.CreateReport("Main");
            // The incidence log manager existed before login. It gets the orchestrator and user
            // only now that both are known.
            incidenceLogManager.LogsUploadOrchestrator = Optional.OfNullable<ILogsUploadOrchestrator>(logsOrchestratorWithView);
            incidenceLogManager.UserInfo = Optional.Of(userInfo);

            /*------------------------------
             * Start Incidence Logs Monitoring: every INCIDENCE_LOGS_CHECK_INTERVAL check for incidence logs and send via feedback Api accordingly
            \------------------------------*/
            if (logsOrchestratorWithView != null)
            {
                LOG.Info(string.Format("Starting incidence logs monitoring: interval='{0}' ...", Constants.INCIDENCE_LOGS_CHECK_INTERVAL));
                    // Incidence logs are checked first after INCIDENCE_LOGS_CHECK_DELAY and then
                    // every INCIDENCE_LOGS_CHECK_INTERVAL. The timer is disposed at shutdown.
                    disposal.Add(new Timer(state => incidenceLogManager.UploadIncidenceLogs(mainReport),
                                                    null,
                                                    Constants.INCIDENCE_LOGS_CHECK_DELAY,
                                                    Constants.INCIDENCE_LOGS_CHECK_INTERVAL));
            }

            // These are default toggle functions. The menu factory, run on the UI thread, replaces
            // them through its out parameter with functions tied to the new menu item.
            syncFavoritesToggleFunc = () => { return true; };
            syncFavoritesToggleMenuItem = executor.Execute(() =>
            {
                return ToggleMenuItemFactory.CreateSyncFavoritesToggleMenuItem(favoriteDataManager, favoriteResourceRefresher, metricsReporter, out syncFavoritesToggleFunc);
            });

            // Reads the manager's flag each time it is called, so the IPC service sees the current
            // setting.
            isSyncingFavoritesInitiallyEnabled = () => (favoriteDataManager.IsFavoritesSyncEnabled);

            offlineModeToggleFunc = () => false;
            offlineModeToggleMenuItem = executor.Execute(() =>
            {
                return ToggleMenuItemFactory.CreateOfflineModeManualToggleMenuItem(offlineModeTracker, metricsReporter, out offlineModeToggleFunc);
            });

            // Being permanently offline means the manual offline tracker reports unavailable.
            Func<bool> isInPermanentOfflineMode = () => (!offlineModeTracker.IsAvailable());

            // The backup executable is expected in the same folder as this executable.
            myBackupAppPath = Path.Combine(Path.GetDirectoryName(exePath), "SolleDex.exe");

            // The backup client is created from the backup metadata file only when the invoker
            // first needs it, because the lambda is not called here.
            backupOperationInvoker = new IPCOperationInvoker<IBackupWinClientIPCService>((() =>
                IPCServiceClientFactory.Instantiate<IBackupWinClientIPCService>(Constants.IPC_BACKUP_METADATA_FILE_PATH,
                    "-:-")));

            // Clipboard text is set through the UI executor, because the clipboard needs the STA
            // dispatcher thread. URLs go through AsyncUrlOpener, and restarts go through
            // RestartApp.
            ipcServiceHelper = new IPCServiceHelper(
                drivePath,
                options.IsDev,
                options.EnableShareInBrowser,
                userInfo,
                metadataManager,
                asyncFetchFolderManager,
                referenceManager,
                favoriteDataManager,
                favoriteResourceRefresher,
                lockManager,
                Optional.OfNullable<ILogsUploadOrchestrator>(logsOrchestratorWithView),
                nativeOperations,
                cacheManager,
                fileRecoverManager,
                journal,
                featureManager,
                winSystemNotification,
                aggregatedAvailabilityTracker,
                offlineModeTracker,
                new WebBrowserOpener(AsyncUrlOpener),
                new CopyToClipboard((text) => executor.Execute(() => Clipboard.SetText(text))),
                new ApplicationRestarter(RestartApp),
                metricsReporter);

            service = new WDWinClientIPCService(
                drivePath,
                backupOperationInvoker,
                metadataManager,
                syncFavoritesToggleFunc,
                isSyncingFavoritesInitiallyEnabled,
                offlineModeToggleFunc,
                isInPermanentOfflineMode,
                Optional.OfNullable(logsOrchestratorWithView),
                searchController,
                featureManager,
                journalReader,
                journal,
                ipcServiceHelper,
                options.LongPathSupportedFeature,
                ServiceProviderExecutor.INSTANCE);

            // What only the client does: exit, restart, and its windows
            service.ExitAppProvider = ExitApp;
            service.RestartAndCleanCacheProvider = () => RestartApp(RestartReason.ToCleanCache);
            service.OpenRecoveredFilesProvider = OpenRecoveredFiles;
            service.ShowAboutWindowProvider = () => executor.Execute(AboutView.ShowWindow);
            service.ShowLandingWindowProvider = () => executor.Execute(() => LandingPageView.ShowWindow(searchController));

            // The service is exposed through the secure wrapper. The server is started later in
            // mountDrive.
            ipcServer = new ServiceHostIPCServer<IWDWinClientIPCService>(nativeOperations,
                new WDWinClientSecureIPCService(service));

            bool enableBackup = options.EnableBackup;

            // The tray manager is created on the UI thread, disposed at shutdown and registered to
            // follow drive status.
            disposal.Add(executor.Execute(() =>
                new WindowsTrayManager(
                    winSystemNotification,
                    aggregatedAvailabilityTracker,
                    executor,
                    service,
                    syncFavoritesToggleMenuItem,
                    offlineModeToggleMenuItem,
                    enableBackup,
                    featureManager))).Register(statusMonitor);

            // The first collection runs one full period after the timer is created, not
            // immediately.
            var gcPeriod = TimeSpan.FromMinutes(options.GarbageCollectionPeriodMin);
            gcTimerFactory = () =>
            {
                LOG.Info($"Scheduling garbage collection every { options.GarbageCollectionPeriodMin } minutes");
                return new Timer((state) => garbageCollector.Collect(mainReport, false),
                null, gcPeriod, gcPeriod);
            };
            metricsLogUploader = Optional.Empty<MetricsLogUploader>();
            // We don't want metrics logs sent if we are running in dev mode.
            if (!options.IsDev)
            {
                metricsLogUploader = Optional.Of(new MetricsLogUploader("DranoRel", "metrics", IxbeRex.Constants.LOGS_PATH, metricsReporter));
            }

            // Save all closable objects so we can also tell them to shutdown gracefully on program exit
            Drive = Optional.Of(driveLocal);
            JournalReader = Optional.Of(journalReader);
            MetadataManager = Optional.Of(metadataManager);
            IpcServer = Optional.Of(ipcServer);
            IPCServiceHelper = Optional.Of(ipcServiceHelper);
        
            AboutView.SetMetricsReporter(metricsReporter);
            selectiveSyncManager = new SelectiveSyncManager(storageProvider, favoriteDataManager, pathConverter, metricsReporter);

            LandingPageView.Initialize(statusMonitor,
                aggregatedAvailabilityTracker,
                service,
                journal,
                enableBackup,
                featureManager,
                selectiveSyncManager,
                metricsReporter);
            // The false argument is passed on to ShowWindow, and the window is shown on the UI
            // thread before the drive is mounted.
            executor.Execute(() => LandingPageView.ShowWindow(searchController, false));

            // Everything that must exist before the drive appears is ready, so mounting can start.
            mountDrive(mainReport,
                dbMaintenanceTimerFactory,
                drivePath,
                ipcServer,
                driveLocal,
                gcTimerFactory,
                favRefresherTimerFactory,
                metricsLogUploader,
                winSystemNotification,
                enableBackup,
                cumulativeTimeUIWasUsed,
                featureManager,
                myBackupAppPath,
                aggregatedAvailabilityTracker,
                backupOperationInvoker);
        }

        /// <summary>
        /// Uses reflection on a private static field of WPF's BaseCompatibilityPreferences and sets
        /// it to its "Throw" enum value. Each lookup that finds nothing returns without changing
        /// anything.
        /// </summary>
        private static void SetHandleDispatcherRequestProcessingFailureToThrow()
        {
            /*
             * Intentionally setting application to fail as soon as there is a crash since the crash
             * handling might no longer be handled within the context of this synchronization
             * context, ie setting "Throw" doesn't get set to another sync context and the crash
             * exit flow will never have a chance to be called. Effectively, we just crash, which
             * is also okay since the drive will no longer be available.
            */
            var type = typeof(BaseCompatibilityPreferences);
            if (type == null)
            {
                return;
            }

            var field = type.GetField("_handleDispatcherRequestProcessingFailure", BindingFlags.Static | BindingFlags.NonPublic);
            if (field == null)
            {
                return;
            }

            var defaultValue = field.GetValue(null);
            LOG.Info($"BaseCompatibilityPreferences -> HandleDispatcherRequestProcessingFailure default value: '{defaultValue.ToString()}'");

            var throwValue = Enum.Parse(field.FieldType, "Throw");
            if (throwValue == null)
            {
                return;
            }

            field.SetValue(null, throwValue);

            LOG.Info($"BaseCompatibilityPreferences -> HandleDispatcherRequestProcessingFailure new value: '{throwValue.ToString()}'");
        }

        /// <summary>
        /// Both branches wrap the real journal in a DedupingJournal with DedupingJournalCacheSize
        /// entries. The inner journal is passed as a factory, and CleanStart is handed to the
        /// journal that factory creates.
        /// </summary>
        private static IJournal CreateJournal(WinClientOptions options, IFeatureManager fm)
        {
            string msmqQueueName = WinClientConstants.QUEUE_NAME;

            if (options.useSqliteJournal)
            {
                string sqliteDbPath = System.IO.Path.Combine(Constants.APP_DATA_PATH, "WorkDriveJournal.sqlite");
                LOG.Debug($"Writing journal messages to Sqlite (path='{sqliteDbPath}')");

                ISqliteDatabaseProvider sqliteDbProvider = DatabaseProviderFactory.CreateJournalDbProvider(sqliteDbPath);

                // The SQLite journal file is stored under the app data path.
                return new DedupingJournal(options.DedupingJournalCacheSize, fm, () => new DirectSqliteJournal(sqliteDbProvider, options.CleanStart), metricsReporter);
            }
            else
            {
                LOG.Debug($"Writing journal messages to MSMQ: path='{msmqQueueName}'");
                return new DedupingJournal(options.DedupingJournalCacheSize, fm, () => MessageQueueJournal.Create(msmqQueueName, options.CleanStart), metricsReporter);
            }
        }

        /// <summary>
        /// The check uses only the first character of the mount point, so "X:" checks 'X'. If that
        /// letter is taken, an error box is shown and exit starts, but the method still returns
        /// normally.
        /// </summary>
        private static void ValidateMountPointOrExit(String mountPoint)
        {
            MetricsUtils.Instrument(metricsReporter.CreateReport("MountPointValidation"), "local", () =>
            {
                if (!DefaultDriveLetterValidation.INSTANCE.IsDriveLetterAvailable(mountPoint[0]))
                {
                    MessageBox.Show(string.Format(StringResources.Mount_Point_Is_Taken, mountPoint), StringResources.Error_Label, MessageBoxButton.OK, MessageBoxImage.Error);
                    ExitApp();
                }
            }, false);
        }

        /// <summary>
        /// Only absolute http and https URLs are opened. A relative path or any other scheme, such
        /// as file:, is refused with a warning. Opening happens on a pool thread so the caller does
        /// not wait, and any failure is only logged.
        /// </summary>
        public static void AsyncUrlOpener(string destinationUrl)
        {
            Uri destinationUri;
            if (!Uri.TryCreate(destinationUrl, UriKind.Absolute, out destinationUri) ||
                (destinationUri.Scheme != Uri.UriSchemeHttp && destinationUri.Scheme != Uri.UriSchemeHttps))
            {
                LOG.Warn("Refusing to open an address that is not a web URL");
                return;
            }

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    Process.Start(destinationUri.AbsoluteUri);
                }
                catch (Exception exception)
                {
                    LOG.Error("Unable to open link in default web browser.", exception);
                }
            });
        }

        private static void AutoUpdate_Cancelled(object sender, EventArgs e)
        {
            LOG.Info("AutoUpdate Cancelled");
        }

        /// <summary>
        /// Runs as an event handler, so every exception is caught and logged instead of escaping.
        /// The update is installed only if the download reports success.
        /// </summary>
        private static void AutoUpdate_UpdateAvailable(object sender, EventArgs e)
        {
            try
            {
                if (AutoUpdateSingleton.Instance.DownloadUpdate())
                {
                    AutoUpdateSingleton.Instance.InstallUpdate();
                }
                else
                {
                    LOG.Error("AutoUpdate failed trying to download and install the new update");
                }
            }
            catch (Exception exp)
            {
                LOG.Error("WorkDriveClient AutoUpdateAvailable event handler exception thrown", exp);
            }
        }

        /// <summary>
        /// The timers and crash handlers are in place before the mount is tried, so a failed mount
        /// is still cleaned up at shutdown. IPC starts and driveMounted becomes true only after a
        /// successful mount.
        /// </summary>
        private static void mountDrive(MetricsReport mainReport,
            Func<Timer> journalTimerFactory,
            String mountPoint,
            IPCServer<IWDWinClientIPCService, int> ipcServer,
            Drive drive,
            Func<Timer> gcTimerFactory,
            Func<Timer> favRefresherTimerFactory,
            Optional<MetricsLogUploader> metricsLogUploader,
            IWindowsSystemNotification systemNotification,
            bool enableBackup,
            TimeSpan timeSpentOnUi,
            IFeatureManager featureManager,
            string backupExePath,
            IAvailabilityTracker availabilityTracker,
            IIPCOperationInvoker<IBackupWinClientIPCService> backupOperationInvoker)
        {
            mainReport.AddCount("start", 1);

            // Run all events which are not directly dependent on the Drive mount
            disposal.Add(journalTimerFactory.Invoke());
            disposal.Add(gcTimerFactory.Invoke());
            disposal.Add(favRefresherTimerFactory.Invoke());

            if (metricsLogUploader.HasValue)
            {
                disposal.Add(new Timer((state) => metricsLogUploader.Value.UploadFiles(),
                    null, IxbeRex.Constants.METRICS_UPLOAD_INITIAL_DELAY, IxbeRex.Constants.METRICS_UPLOAD_INTERVAL));
            }

            /*------------------------------
             * Exit the app when the term file is dropped in the folder
            \------------------------------*/
            disposal.Add(new Timer((state) =>{
                                if (File.Exists(Constants.TERM_FILE_PATH))
                                {
                                    File.Delete(Constants.TERM_FILE_PATH);
                                    ExitApp();
                                }
                    }, null, 1000, 1000));

            Action<object> OnUncaughtExceptions = exception => { HandleAppShutdown(IxbeRex.Util.Optional.of(exception)); };

            // This second UnhandledException handler starts the teardown with the exception as its
            // failure reason. That lets HandleAppShutdown count a crash and request a restart.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(
                (sender, exceptionArgs) =>
                    OnUncaughtExceptions.Invoke(exceptionArgs.ExceptionObject)
                );
            // Exceptions on the WinForms thread, such as those from tray menu handlers, are logged
            // and also lead to a crash shutdown.
            System.Windows.Forms.Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(
                (sender, exceptionArgs) =>
                {
                    LOG.Error($"Thread exception causing shutdown: {exceptionArgs.Exception?.ToString()}");

                    OnUncaughtExceptions.Invoke(exceptionArgs.Exception);
                }
                );

            try
            {
                drive.Mount(mainReport);
            }
            catch (ECBFSConnectError e)
            {
                // This typically happens when "\\drive_name" (where drive_name is the virtual drive name) already exists as a network path
                LOG.Error("The app could not mount the drive due to network name collision", e);
                // A driver error during mount is shown as a taken mount point, and exit starts.
                // The timers already created are disposed by the teardown.
                MessageBox.Show(string.Format(StringResources.Mount_Point_Is_Taken, mountPoint), StringResources.Error_Label, MessageBoxButton.OK, MessageBoxImage.Error);
                ExitApp();
                return;
            }

            // UI time is subtracted from the elapsed time. For example, 40 s since start with 25 s
            // spent in login windows is reported as 15 s.
            var startupTime = SINCE_START.Elapsed.Subtract(timeSpentOnUi);
            LOG.Info("DranoRel started and ready for use in " + startupTime.TotalSeconds + " seconds!");
            mainReport.AddDuration("startUntilReady", startupTime);

            {
                int processId = Process.GetCurrentProcess().Id;
                CreateSessionFolderPidFile(processId.ToString(), mainReport);
                try
                {
                    // Start returns the listening port. The metadata file then holds the port and
                    // the mount point joined by a fixed separator. If IPC fails, the drive stays
                    // mounted without it.
                    int port = ipcServer.Start();
                    File.WriteAllText(Constants.IPC_METADATA_FILE_PATH, port + "-:-" + mountPoint);
                }
                catch (Exception e)
                {
                    LOG.Error("Unable to start the InterProcess Communication Service", e);
                }

                HandleBackupAppStart(availabilityTracker, featureManager, backupExePath, enableBackup, backupOperationInvoker);

                // This is set even when the IPC server failed to start, because it only tracks the
                // mount.
                driveMounted = true;
            }
        }

        /// <summary>
        /// Recreates the session folder if something removed it, and counts that in a metric,
        /// before writing this process id into its "pid" file.
        /// </summary>
        private static void CreateSessionFolderPidFile(string pid, MetricsReport mainReport)
        {
            if (!Directory.Exists(Constants.SESSION_DATA_PATH))
            {
                Directories.Create(Constants.SESSION_DATA_PATH, false);
                LOG.Warn("Session folder " + Constants.SESSION_DATA_PATH + " was deleted unexpectedly, re-created.");
                mainReport.AddCount("DeletedFolderRecovered", 1);
            }

            File.WriteAllText(Path.Combine(Constants.SESSION_DATA_PATH, "pid"), pid);
        }

        /// <summary>
        /// Does nothing when backup is disabled. Otherwise the keep-alive follows the BackupAndSync
        /// feature. Subscribing only reports later changes, so a feature that is already on is
        /// enabled by hand right away.
        /// </summary>
        private static void HandleBackupAppStart(IAvailabilityTracker availabilityTracker, IFeatureManager featureManager,
            string backupExePath, bool enableBackup, IIPCOperationInvoker<IBackupWinClientIPCService> backupOperationInvoker)
        {
            if (enableBackup)
            {
                // Process manager to check if app is running or start the app or shut it down.
                // Pass an action to stop backup all gracefully when the current client's
                // backup listening logic is turned off. This is done to allow backup app
                // to commit any in-progress state related to current instance of the client.
                IProcessManager processManager = new WinProcessManager(
                    "SolleDex",
                    backupExePath,
                    () => backupOperationInvoker.InvokeIpcServer(ipc => ipc.ExitApp()));

                AppKeepAlive appKeepAlive = disposal.Add(new AppKeepAlive(
                    Constants.BACKUP_APP_KEEP_ALIVE_CHECK_INTERVAL, processManager));

                /*
                 * WorkDrive client KeepsAlive backup when MyAssets is enabled. When feature went from disabled
                 * to enabled, start the keep alive, otherwise stop checking to conserver resources.
                 */
                featureManager.SubscribeEvents(FeatureName.BackupAndSync,
                    appKeepAlive.OnEnableFeatureEvent,
                    appKeepAlive.OnDisableFeatureEvent);

                if (featureManager.IsFeatureEnabled(FeatureName.BackupAndSync))
                {
                    appKeepAlive.OnEnableFeatureEvent(null, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Runs at most once, whichever caller comes first. The order is: metrics, IPC server,
        /// unmount, journal recovery when a logout restart was requested, the disposal list, the
        /// journal reader and metadata manager, then the session folder. A crash also releases the
        /// mutex here and may relaunch.
        /// </summary>
        private static void HandleAppShutdown(Optional<Object> failureReason)
        {
            Functions.GatedAccessRun(ref shutdownInitiatedCount, 0, () =>
            {
                var stopWatch = Stopwatch.StartNew();
                LOG.Info("Tearing down...");

                MetricsReport mainReport = metricsReporter.CreateReport("Main");
                // Records 1 for a normal termination and 0 for a crash. JournalCrash separates
                // journal processing failures from other crashes.
                mainReport.AddCount("normalTermination", failureReason.HasValue ? 0 : 1);
                if (failureReason.HasValue)
                {
                    mainReport.AddFailure("crash", failureReason.Value);
                    mainReport.AddCount("JournalCrash", failureReason.Value is JournalProcessingException ? 1 : 0);
                }

                var startUntilStopRequestDuration = SINCE_START.Elapsed;
                mainReport.AddDuration("startUntilStopRequest", startUntilStopRequestDuration);

                // The IPC server is stopped first, so no client request arrives while the drive is
                // being unmounted.
                IpcServer.IfPresent(server => Functions.RunSafely(server.Dispose, Optional.of("Stopping InterProcess Communication Service"), true));
                Drive.IfPresent(d =>
                {
                    d.Unmount(mainReport);
                });

                IPCServiceHelper.IfPresent(ipcServiceHelper =>
                {
                    // Only a restart requested for ToDeregister recovers the journal, so entries
                    // held in memory by the DedupingJournal are not lost before the app settings
                    // are reset.
                    if (_isRestartApplicationRequested && _restartApplicationReason == RestartReason.ToDeregister)
                    {
                        // Once logged off and now we are going to restart, recover the journal to avoid loosing any in-memory entries held by the DedupingJournal
                        LOG.Debug("Logout - Recovering journal entries and resetting app settings ....");
                        Functions.RunSafely(() => ipcServiceHelper.RecoverJournalEntriesAndResetAppSettings(PerformCreateDeleteEliding), Optional.Of("WorkDriveClient.HandleAppShutdown -> Logout"), true);
                    }
                });

                disposal.Dispose();

                // These are disposed after the disposal list, whose timers and components use
                // them, has been stopped.
                JournalReader.IfPresent(reader => reader.Dispose());
                MetadataManager.IfPresent(metadataManager => metadataManager.Dispose());

                mainReport.AddDuration("startUntilStopComplete", SINCE_START.Elapsed);
                mainReport.AddDuration("stopRequestUntilStopComplete", stopWatch.Elapsed);

                metricsReporter.Report();

                try
                {
                    // Removes the session folder, pid file included, recursively. A failure is
                    // only logged at Debug.
                    Directory.Delete(Constants.SESSION_DATA_PATH, true);
                }
                catch (Exception e)
                {
                    LOG.Debug("Could not delete " + Constants.SESSION_DATA_PATH, e);
                }

                LOG.Info($"Exiting {"DranoRel"}, version: {Constants.VERSION}-{Constants.BUILD_TYPE.Description()}. After {SINCE_START.Elapsed.TotalSeconds} seconds");

                // After a normal exit, Main's finally releases the mutex. After a crash, it is
                // released here, and the app relaunches unless the failure is a
                // DoNotRestartAppException or a subclass of it. Journal failures relaunch with
                // JournalCrashed, and all others with Crashed.
                failureReason.IfPresent(failure =>
               {
                   restartManager.ReleaseAppMutex("Unhandled exception exit: " + failure.ToString());

                   if (!typeof(DoNotRestartAppException).IsAssignableFrom(failure.GetType()))
                   {
                       restartManager.RestartApplicationIfNeeded(failureReason.Value is JournalProcessingException ? RestartReason.JournalCrashed : RestartReason.Crashed);
                   }
               });
            });
        }

        /// <summary>
        /// Only the WorkDocs provider gets providers. Any other provider gets an empty Optional and
        /// two empty lists.
        /// </summary>
        private static Tuple<Optional<IOrganizationInfoProvider>, List<IAuthCodeProvider>, List<IRefreshTokenProvider>> GetOrganizationInfoProviderAndAuthCodeProvider(
            RenvaLia.Options options,
            ITaskExecutor executor,
            Stopwatch timeSpentOnOrgInfoUICounter,
            Stopwatch timeSpentOnLoginUICounter,
            IMetricsReporter metricsReporter,
            IAvailabilityTracker tracker)
        {
            Optional<IOrganizationInfoProvider> organizationInfoProvider = Optional.empty<IOrganizationInfoProvider>();
            List<IAuthCodeProvider> authCodeProviders = new List<IAuthCodeProvider>();
            List<IRefreshTokenProvider> refreshTokenProviders = new List<IRefreshTokenProvider>();

            if (options.StorageProvider == StorageProviderType.WorkDocs)
            {
                IDiscoveryClient discoveryClient = MetricsUtils.Instrumented<IDiscoveryClient>(new DiscoveryClient("DranoRel"), metricsReporter);

                var canChangeSiteId = true;
                // A configured SiteId gives a fixed organization provider and locks the site.
                // Otherwise the organization is asked for in UI, and the login windows may change
                // the site, because the lambdas read canChangeSiteId when they run.
                if (!String.IsNullOrWhiteSpace(options.SiteId))
                {
                    organizationInfoProvider = Optional.Of<IOrganizationInfoProvider>(new StaticOrganizationInfoProvider(options.SiteId, discoveryClient));
                    canChangeSiteId = false;
                }
                else
                {
                    organizationInfoProvider = Optional.Of<IOrganizationInfoProvider>(new UIOrganizationInfoProvider(discoveryClient, executor, timeSpentOnOrgInfoUICounter, tracker, driveHasMounted, metricsReporter));
                }

                authCodeProviders.Add(new UIAuthCodeProvider(executor, () => canChangeSiteId, timeSpentOnLoginUICounter, tracker, driveHasMounted, metricsReporter));
                refreshTokenProviders.Add(new UIRefreshTokenProvider(executor, () => canChangeSiteId, timeSpentOnLoginUICounter, tracker, driveHasMounted, metricsReporter));
            }

            return Tuple.Create(organizationInfoProvider, authCodeProviders, refreshTokenProviders);
        }

        /// <summary>
        /// The uploader receives factories rather than ready clients, so clients, the storage
        /// provider and the key-management encryption can be built for whatever credentials are in
        /// use at upload time.
        /// </summary>
        private static ILogsUploadOrchestratorWithView createLogsUploadOrchestrator(
            IFeatureManager featureManager,
            IPelriLio pelriLioClient,
            AggregatedAvailabilityTracker aggregatedAvailabilityTracker,
            UserInfo userInfo,
            ITaskExecutor executor,
            IMetricsReporter metricsReporter)
        {
            Func<BELLATIACredentials, IPelriLio> createLogWDClient = (BELLATIACredentials credentials) =>
            {
                return new PelriLioClient(null, credentials, userInfo.Region, aggregatedAvailabilityTracker);
            };

            Func<IPelriLio, IStorageProvider> instantiateStorageProvider = (IPelriLio logWDClient) =>
            {
                return new WorkDocsStorageProvider(null, userInfo.Region, logWDClient, metricsReporter, aggregatedAvailabilityTracker);
            };

            Func<BELLATIACredentials, IFileTransform> createFileTransform = (BELLATIACredentials credentials) =>
            {
                // Log archives are encrypted with a key-management client in the user's region,
                // under a fixed key alias.
                return new KmsEncryption(new AmazonKeyManagementServiceClient(credentials, userInfo.Region), "alias/LogUploaderEncryption");
            };

            ILogUploader logsUploader = new WorkDocsLogUploader(pelriLioClient, createLogWDClient, instantiateStorageProvider, userInfo.Id, createFileTransform);
            // Besides the client logs, the archive paths cover the installer log in the install
            // data folder and the auto-update service logs that match the pattern.
            LogArchivePaths logArchivePaths = new LogArchivePaths(IxbeRex.Constants.LOGS_PATH, IxbeRex.Constants.LOGS_SENT_PATH)
            {
                InstallerLogFileName = "msiexec.log",
                InstallDataPath = WinClientConstants.INSTALL_DATA_PATH,
                AutoUpdaterServiceLogPathPattern = WinClientConstants.UPDATE_SERVICE_LOG_PATH
            };

            return new LogsUploadOrchestrator(
                featureManager,
                logsUploader,
                logArchivePaths,
                new LogArchiver(logArchivePaths),
                executor);
        }

        /// <summary>
        /// Has three outcomes. Before the Application exists, the process ends immediately. If the
        /// dispatcher is already shutting down, the call is only logged. Otherwise InvokeShutdown
        /// ends mainApp.Run, and Main runs the teardown.
        /// </summary>
        public static void ExitApp()
        {
            LOG.Info("Detected tear-down signal");
            BenchmarkSetup.NotifyAppExit();
            if (mainApp == null)
            {
                // User hit exit before WPF completed initialization
                Environment.Exit(0);
            }
            else if (mainApp.Dispatcher.HasShutdownStarted)
            {
                LOG.Info("Already shutting down.");

            }
            else
            {
                LOG.Info("Application is initialized, will attempt additional shutdown logic.");
                mainApp.Dispatcher.InvokeShutdown();
            }

        }

        /// <summary>
        /// Creates the recovered-files folder if it is missing, then has the shell open it. The
        /// returned Process is disposed at once.
        /// </summary>
        public static void OpenRecoveredFiles()
        {
            Directories.Create(Constants.RECOVERED_FILES_PATH, false);
            using (Process.Start(Constants.RECOVERED_FILES_PATH))
            {
            }
        }

        /// <summary>
        /// Only the first request counts: later calls return without changing the reason. The flag
        /// and reason are read by ReleaseMutex and HandleAppShutdown after ExitApp has ended the
        /// dispatcher loop.
        /// </summary>
        public static void RestartApp(RestartReason restartReason)
        {
            if (_isRestartApplicationRequested)
            {
                return;
            }

            _isRestartApplicationRequested = true;
            _restartApplicationReason = restartReason;

            ExitApp();
        }
    }
}
