/*
 * Starts and stops the backup engine through static state. Start hands the IPC invoker and path
 * provider to SyncTaskManager, loads config, sets up and cleans the database, then creates the
 * file watchers and all timers using one BackupContext. The event, staging and action queue timers
 * fire once and are re-armed in their callbacks' finally blocks. So a queue never runs twice at
 * the same time, and the next run starts one configured interval after the last one ends. Each
 * callback opens its own context and saves only if its processor finishes without throwing. Start
 * must run before Stop or any callback, because the static fields stay null until then.
 */
using System;
using System.Threading;
using Amazon.Workdocs.Drive.Backup.Database;
using Amazon.Workdocs.Drive.Backup.QueueProcessors;
using Amazon.Workdocs.Drive.Backup.Validator;
using log4net;
using Amazon.Workdocs.Drive.Backup.Workdocs;
using System.IO;
using Amazon.Workdocs.Drive.Backup.Watcher;
using Amazon.Workdocs.Drive.Backup.MyBackupStatus;
using Amazon.Workdocs.Drive.Backup.Config;
using DordeLix.IPC;
using IxbeRex.IPC.Client;
using Amazon.Workdocs.Drive.Backup.QueueManager;
using Amazon.Workdocs.Drive.Backup.Directory;
using Amazon.Workdocs.Drive.Backup.Sync;
using Amazon.Workdocs.Drive.Backup.DataModel;
using IxbeRex.Metrics;
using System.Management;

namespace Amazon.Workdocs.Drive.Backup.Application {
    public static class ApplicationManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ApplicationManager));

        /// <summary>
        /// Created once in InitializeQueueProcessingTimers with no period; after that only
        /// ResumeTimer re-arms them through Change.
        /// </summary>
        private static Timer _eventQueueTimer;
        private static Timer _stagingQueueTimer;
        private static Timer _actionQueueTimer;

        /// <summary>
        /// Periodic timer, unlike the queue timers: its due time and period are both
        /// BackupInfoInWorkDriveTimer.
        /// </summary>
        private static Timer _saveBackupInfoInWDTimer;

        private static FileWatchersManager _fileWatchersManager;
        /// <summary>
        /// Passed on to ActionQueueProcessor for its own metrics.
        /// </summary>
        static IMetricsReporter reporter;
        /// <summary>
        /// Counts queue failures under "Backup.AppManager", one count per exception type name and
        /// one per queue.
        /// </summary>
        static MetricsReport backupAppManagerReport;

        /// <summary>
        /// Consulted only by the action queue callback, to skip work while backup is offline.
        /// </summary>
        static ApplicationStatusManager applicationStatusManager;

        public static void Start(IMetricsReporter metricsReporter, IIPCOperationInvoker<IWDIPCService> ipcOperationInvoker,
            WDPathProvider wDPathProvider, WDBackupInfoManager wdBackupInfoManager,
            IBlacklistedPathValidator blacklistedPathValidator, FileWatchersManager fileWatchersManager)
        {
            Log.Info("Starting Backup Engine");

            // These must be set before InitializeSyncTimer starts the sync timer, which uses
            // SyncTaskManager's static state.
            SyncTaskManager.IpcOperationInvoker = ipcOperationInvoker;
            SyncTaskManager.WDPathProvider = wDPathProvider;
            _fileWatchersManager = fileWatchersManager;

            applicationStatusManager = new ApplicationStatusManager(ipcOperationInvoker);

            reporter = metricsReporter;
            backupAppManagerReport = reporter.CreateReport("Backup.AppManager");

            // Must come before any timer is created, since every due time and period below is read
            // from ConfigHolder.GetConfig().
            ConfigHolder.LoadConfig();

            DatabaseManager.SetupDatabase();

            using (BackupContext backupContext = DatabaseManager.GetConnection())
            {
                try
                {
                    // Runs before watchers or timers exist, so no callback touches the queue
                    // tables during cleanup.
                    CleanupDb(backupContext);

                    _fileWatchersManager.CreateWatchers(backupContext);
                    InitializeQueueProcessingTimers(backupContext, wDPathProvider, blacklistedPathValidator);
                    InitializeSyncTimer(backupContext);
                    InitializeSaveBackupInfoInWDTimer(wdBackupInfoManager);
                    _fileWatchersManager.InitializeFileWatchersTrackingTimer();

                    // CleanupDb has already saved its own changes; this persists anything added to
                    // backupContext afterwards, for example by CreateWatchers.
                    backupContext.SaveChanges();
                }
                catch (Exception exception)
                {
                    Log.Error("Error occurred while starting backup application", exception);
                    // Rethrown after logging so the caller learns that the engine did not start.
                    throw;
                }
            }
        }

        /// <summary>
        /// Calling this before Start throws NullReferenceException, because the timer and watcher
        /// fields are still null. A queue callback that is running at that moment is handled in
        /// ResumeTimer.
        /// </summary>
        public static void Stop() 
        {
            Log.Info("Stopping Backup Engine");
            _eventQueueTimer.Dispose();
            _stagingQueueTimer.Dispose();
            _actionQueueTimer.Dispose();
            _saveBackupInfoInWDTimer.Dispose();
            SyncTaskManager.DisposeSyncTaskTimer();
            _fileWatchersManager.DisposeWatchers();
            _fileWatchersManager.DisposeBackupInfoTimer();
            Log.Info("Backup Engine stopped");
        }

        public static JsonConfig GetCurrentConfig()
        {
            return ConfigHolder.GetConfig();
        }

        /// <summary>
        /// The three cleanups share one context and are committed together by the SaveChanges at
        /// the end.
        /// </summary>
        private static void CleanupDb(BackupContext backupContext)
        {
            CleanupActionQueue(backupContext);
            CleanupActivityFeed(backupContext);
            CleanupDirectoryPaths(backupContext);
            backupContext.SaveChanges();
        }

        private static void CleanupActionQueue(BackupContext backupContext)
        {
            IActionQueueManager actionQueueManager = new ActionQueueManager(backupContext);
            actionQueueManager.RemoveCompletedItems();
        }

        private static void CleanupActivityFeed(BackupContext backupContext)
        {
            IActivityFeedManager activityFeedManager = new ActivityFeedManager(backupContext);
            activityFeedManager.ClearOldActivityFeed();
        }

        private static void CleanupDirectoryPaths(BackupContext backupContext)
        {
            IDirectoryManager dirManager = new DirectoryManager(backupContext, _fileWatchersManager);
            dirManager.CleanupDeletedDirectories();
        }

        /// <summary>
        /// The sync timer is owned by SyncTaskManager, which relies on the invoker and path
        /// provider assigned at the top of Start.
        /// </summary>
        private static void InitializeSyncTimer(BackupContext backupContext)
        {
            SyncTaskManager.InitializeSyncTaskTimer();
        }

        private static void InitializeSaveBackupInfoInWDTimer(WDBackupInfoManager wdBackupInfoManager)
        {
            // System.Threading.Timer does not wait for a callback to finish, so a save that takes
            // longer than the interval can overlap the next tick.
            _saveBackupInfoInWDTimer = new Timer(_ =>
            {
                wdBackupInfoManager.SaveBackupInfoInWorkDrive();
            },
            null /* state object */,
            ConfigHolder.GetConfig().BackupInfoInWorkDriveTimer,
            ConfigHolder.GetConfig().BackupInfoInWorkDriveTimer);
        }

        /// <summary>
        /// A period of -1 makes each timer fire once, with due times in milliseconds. For example,
        /// if EventTimer is 5000, the first event run comes 5 s after Start, and each later run 5 s
        /// after the previous one ends.
        /// </summary>
        private static void InitializeQueueProcessingTimers(BackupContext backupContext, WDPathProvider wDPathProvider, IBlacklistedPathValidator blacklistedPathValidator)
        {
            // Set up timers for our queue processors
            _eventQueueTimer = new Timer(_ =>
            {
                OnEventQueueTimer();
            },
            null /* state object */,
            ConfigHolder.GetConfig().EventTimer,
            -1);

            _stagingQueueTimer = new Timer(_ =>
            {
                OnStagingQueueTimer(blacklistedPathValidator);
            },
            null /* state object */,
            ConfigHolder.GetConfig().StagingTimer,
            -1);

            _actionQueueTimer = new Timer(_ =>
            {
                OnActionQueueTimer(wDPathProvider);
            },
            null /* state object */,
            ConfigHolder.GetConfig().ActionTimer,
            -1);
        }

        /// <summary>
        /// A fresh BackupContext per run means a failed run discards only its own unsaved changes.
        /// </summary>
        private static void OnEventQueueTimer()
        {
            Log.Debug("EventQueueTimer fired");

            using (BackupContext backupContext = DatabaseManager.GetConnection())
            {
                try
                {
                    IEventQueueProcessor eventQueueProcessor = new EventQueueProcessor(backupContext);
                    eventQueueProcessor.ProcessEventQueue();
                    // Reached only if ProcessEventQueue returned normally; on an exception the
                    // context is disposed without saving.
                    backupContext.SaveChanges();
                }
                catch (Exception exception)
                {
                    Log.Error("Error occurred in OnEventQueueTimer, DB changes not persisted to DB.", exception);
                    // Metric keys are the exception's full type name, plus a fixed failure key for
                    // this queue.
                    backupAppManagerReport.AddCount(exception.GetType().FullName, 1);
                    backupAppManagerReport.AddCount("ProcessEventQueue.Failure", 1);
                }
                finally
                {
                    // Resume the timer
                    ResumeTimer(_eventQueueTimer, ConfigHolder.GetConfig().EventTimer);
                }
            }
        }

        private static void OnStagingQueueTimer(IBlacklistedPathValidator blacklistedPathValidator)
        {
            Log.Debug("StagingQueueTimer fired");

            using (BackupContext backupContext = DatabaseManager.GetConnection())
            {
                try
                {
                    IStagingQueueProcessor stagingQueueProcessor = new StagingQueueProcessor(backupContext, blacklistedPathValidator);
                    stagingQueueProcessor.ProcessStagingQueue();
                    // Reached only if ProcessStagingQueue returned normally, so a failure leaves
                    // the database as it was before the run.
                    backupContext.SaveChanges();
                }
                catch (Exception exception)
                {
                    Log.Error("Error occurred in OnStagingQueueTimer, DB changes not persisted to DB.", exception);
                    backupAppManagerReport.AddCount(exception.GetType().FullName, 1);
                    backupAppManagerReport.AddCount("ProcessStagingQueue.Failure", 1);
                }
                finally
                {
                    // Resume the timer
                    ResumeTimer(_stagingQueueTimer, ConfigHolder.GetConfig().StagingTimer);
                }
            }
        }

        private static void OnActionQueueTimer(WDPathProvider wDPathProvider)
        {
            // Checked before a context is opened; the timer is re-armed and the action queue is
            // left untouched until backup is back online.
            if (applicationStatusManager.IsBackupInOfflineMode())
            {
                Log.Debug("Engine Paused - Will not process Action Queue");
                ResumeTimer(_actionQueueTimer, ConfigHolder.GetConfig().ActionTimer);
                return;
            }

            Log.Debug("ActionQueueTimer fired");

            using (BackupContext backupContext = DatabaseManager.GetConnection())
            {
                try
                {
                    IActionQueueProcessor actionQueueProcessor = new ActionQueueProcessor(backupContext, wDPathProvider, reporter);
                    actionQueueProcessor.ProcessActionQueue();
                    // Reached only if ProcessActionQueue returned normally, so a failed run
                    // persists none of its changes.
                    backupContext.SaveChanges();
                }
                catch (Exception exception)
                {
                    Log.Error("Error occurred in OnActionQueueTimer, DB changes not persisted to DB.", exception);
                    backupAppManagerReport.AddCount(exception.GetType().FullName, 1);
                    backupAppManagerReport.AddCount("ProcessActionQueue.Failure", 1);
                }
                finally
                {
                    // Resume the timer
                    ResumeTimer(_actionQueueTimer, ConfigHolder.GetConfig().ActionTimer);
                }
            }
        }

        /// <summary>
        /// Starts a queue timer again, unless Stop disposed it while its callback ran.
        /// </summary>
        private static void ResumeTimer(Timer timer, int dueTime)
        {
            try
            {
                // The period stays -1, so the timer fires once more, dueTime milliseconds from
                // now, which is after the current run has ended.
                timer.Change(dueTime, -1);
            }
            catch (ObjectDisposedException)
            {
                // Stop disposed the timer while the callback was running; swallowing this lets the
                // callback end quietly without re-arming.
                Log.Debug("Queue timer stopped");
            }
        }

        /// <summary>
        /// Returns 0 when the query fails with IOException, so a 0 result can mean a full drive or
        /// a failed query. Other exceptions, such as ArgumentException from DriveInfo for an
        /// invalid name, reach the caller.
        /// </summary>
        private static long GetDriveFreeSpace(string mountPoint)
        {
            long space = 0;
            try
            {
                DriveInfo drive = new DriveInfo(mountPoint);
                space = drive.AvailableFreeSpace;
            }
            catch (IOException e)
            {
                Log.Error(String.Format("Unable to query drive for free space: {0}", e));
            }

            return space;
        }
    }
}
