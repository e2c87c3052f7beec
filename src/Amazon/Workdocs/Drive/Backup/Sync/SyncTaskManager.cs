/*
 * Runs periodic folder syncs from a static registry mapping each SyncTask to a flag, where false
 * means pending. A timer ticks every two minutes after a two-minute delay; once 24 hours pass
 * since the last full sync stored in BackupAppSettings, a tick marks every task pending, then
 * syncs each pending one through SyncManager with its own database context. IpcOperationInvoker,
 * WDPathProvider and the database must be set up before the first tick.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Amazon.Workdocs.Drive.Backup.Database;
using Amazon.Workdocs.Drive.Backup.Settings;
using Amazon.Workdocs.Drive.Backup.DataModel;
using log4net;
using DordeLix.IPC;
using IxbeRex.IPC.Client;
using Amazon.Workdocs.Drive.Backup.Workdocs;

namespace Amazon.Workdocs.Drive.Backup.Sync
{
    static class SyncTaskManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SyncTaskManager));
        private static readonly ConcurrentDictionary<SyncTask, bool> LocalPathsToSync = new ConcurrentDictionary<SyncTask, bool>();
        private static System.Threading.Timer _syncTaskTimer;

        private const int TASK_START_TIMER_DELAY_MILLISECONDS = 120000;
        private const int TASK_TIMER_INTERVAL_PERIOD = 120000;
        private static object SyncTaskTimerLock = new object();
        private const int HOURS_IN_A_DAY = 24;

        public static IIPCOperationInvoker<IWDIPCService> IpcOperationInvoker;
        public static WDPathProvider WDPathProvider;

        public static void InitializeSyncTaskTimer()
        {
            _syncTaskTimer = new Timer(_ => OnSyncTaskTimer(),
                                       null,
                                       TASK_START_TIMER_DELAY_MILLISECONDS,
                                       TASK_TIMER_INTERVAL_PERIOD);
            Log.Info($"Starting SyncTaskTimer with initial delay: {TASK_START_TIMER_DELAY_MILLISECONDS} ms, " +
                $"and period: {TASK_TIMER_INTERVAL_PERIOD} ms.");
        }

        /// <summary>
        /// The default true registers the task without syncing it until the daily mark or another
        /// caller sets its flag false; a task already present keeps its flag.
        /// </summary>
        public static void AddSyncTask(SyncTask syncTask, bool doNotSync = true)
        {
            if (LocalPathsToSync.ContainsKey(syncTask))
            {
                Log.Warn("LocalPathsToSync map already contains Synctask : " + syncTask);
                return;
            }
            LocalPathsToSync.TryAdd(syncTask, doNotSync);
        }

        public static void RemoveSyncTask(SyncTask syncTask)
        {
            if (!LocalPathsToSync.ContainsKey(syncTask))
            {
                Log.Warn("LocalPathsToSync map does not contain Synctask : " + syncTask);
                return;
            }
            ((IDictionary<SyncTask, bool>)LocalPathsToSync).Remove(syncTask);
        }

        public static void DisposeSyncTaskTimer()
        {
            // Timer will be garbage collected when the process is killed, so only clean up if
            // we haven't been killed.
            if (_syncTaskTimer != null)
            {
                _syncTaskTimer.Dispose();
            }
        }

        private static void OnSyncTaskTimer()
        {
            // A tick that arrives while the previous one still holds the lock returns at once
            // instead of waiting, so syncs do not overlap.
            if (Monitor.TryEnter(SyncTaskTimerLock))
            {
                try
                {
                    var lastSyncTaskTimerRunTime = BackupAppSettings.SyncTaskTimerFullSyncLastRunTime;
                    var currentTime = DateTime.UtcNow;

                    // Example: the MinValue default passes on the first tick; a last run at 09:00
                    // UTC yesterday passes at 09:01 today but not at 08:59.
                    if (lastSyncTaskTimerRunTime.AddHours(HOURS_IN_A_DAY) < currentTime)
                    {
                        // The time is saved first; if saving throws, the catch below logs it and
                        // no task is marked or synced this tick.
                        BackupAppSettings.SyncTaskTimerFullSyncLastRunTime = currentTime;

                        // Mark all syncTasks as pending to force a full sync.
                        var syncTasks = LocalPathsToSync.Keys.ToList();
                        foreach (var syncTask in syncTasks)
                        {
                            LocalPathsToSync[syncTask] = false;
                        }
                    }

                    // Keys are copied so registrations can change during the loop; a key removed
                    // after the copy makes the indexer throw, ending the tick in the catch.
                    var localPathsToSync = LocalPathsToSync.Keys.ToList();
                    foreach (var syncTask in localPathsToSync)
                    {
                        if (!LocalPathsToSync[syncTask])
                        {
                            Log.Info("SyncTaskTimer fired on folder: " + syncTask.LocalPath);
                            InitiateSync(syncTask);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("OnSyncTaskTimer: Error occurred while starting sync tasks", ex);
                }
                finally
                {
                    Monitor.Exit(SyncTaskTimerLock);
                }
            }
        }

        private static void InitiateSync(SyncTask syncTask)
        {
            // GetConnection sits outside the try, so without database setup its exception reaches
            // the timer's catch and the remaining tasks wait for the next tick.
            using (BackupContext backupContext = DatabaseManager.GetConnection())
            {
                try
                {
                    // set to true before starting the sync for subsequent backup cycle
                    LocalPathsToSync[syncTask] = true; // file events can set to false after backup if file is changed

                    var syncTaskManager = new SyncManager(backupContext, WDPathProvider, IpcOperationInvoker);
                    syncTaskManager.LocalRemoteSync(syncTask.LocalPath, syncTask.IncludeSubDirectories);
                    backupContext.SaveChanges();
                }
                catch (Exception e)
                {
                    // The flag stays true after a failure, so the task is not retried until it is
                    // marked pending again.
                    Log.Error("Error occurred while performing sync for sync task : " + syncTask, e);
                }
            }
        }
    }
}
