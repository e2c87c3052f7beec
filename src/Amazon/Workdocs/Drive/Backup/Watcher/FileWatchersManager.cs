/*
 * Keeps one FileSystemWatcher per backed-up directory, keyed by directory path, and pairs each one
 * with a sync task in SyncTaskManager. Watchers are built from the directories table at start. A
 * one-shot timer then reconciles them, rearming itself after each run: paths no longer in the
 * table lose their watcher and sync task, and new paths gain both. Every watcher sends its events
 * to one shared FileWatcherEventManager.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Amazon.Workdocs.Drive.Backup.Config;
using Amazon.Workdocs.Drive.Backup.DAO;
using Amazon.Workdocs.Drive.Backup.Database;
using Amazon.Workdocs.Drive.Backup.DataModel;
using Amazon.Workdocs.Drive.Backup.Sync;
using Amazon.Workdocs.Drive.Backup.Validator;
using log4net;

namespace Amazon.Workdocs.Drive.Backup.Watcher
{
    public class FileWatchersManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FileWatchersManager));

        private readonly FileWatcherEventManager _fileWatcherEventManager;
        private Timer _fileWatchersTrackingTimer;

        /// <summary>
        /// Keys are directory paths compared with the default case-sensitive string comparer, and
        /// the same comparer is used when reconciling against the table.
        /// </summary>
        internal readonly IDictionary<string, FileSystemWatcher> Watchers = new Dictionary<string, FileSystemWatcher>();
        
        public FileWatchersManager(IBlacklistedPathValidator blacklistedPathValidator)
        {
            _fileWatcherEventManager = new FileWatcherEventManager(blacklistedPathValidator);
        }

        public void InitializeFileWatchersTrackingTimer() 
        {
            // The period is Timeout.Infinite, so the callback fires once after the configured
            // delay. It rearms itself in its finally block, so runs never overlap.
            _fileWatchersTrackingTimer = new Timer(_ => OnFileWatchersTrackingTimer(), null, ConfigHolder.GetConfig().FileWatchersTrackingTimer , Timeout.Infinite);
        }

        public void DisposeBackupInfoTimer()
        {
            if (_fileWatchersTrackingTimer != null)
                _fileWatchersTrackingTimer.Dispose();
        }

        /// <summary>
        /// Every stored directory gets a watcher, with doNotSync passed as true for each sync task.
        /// </summary>
        public void CreateWatchers(BackupContext backupContext)
        {
            var directoryDao = new DirectoryDao(backupContext);
            var directoryList = directoryDao.GetDirectories();

            foreach (DataModel.Directory directory in directoryList) {
                CreateWatcher(directory,true);
            }
        }

        public void DisposeWatchers()
        {
            if (Watchers == null || !Watchers.Any())
                return;

            // Repeatedly disposes and removes the last entry, recounting after each removal, until
            // the dictionary is empty.
            var count = Watchers.Count;
            while (count > 0) {
                var directoryitem = Watchers.ElementAt(count -1);
                TerminateWatcher(directoryitem.Value);
                
                Watchers.Remove(directoryitem.Key);
                count = Watchers.Count;
            }
        }

        public void RemoveWatcher(DataModel.Directory directory)
        {
            // A directory without a watcher is ignored, so removing twice is harmless.
            if (!HasWatcher(directory))
                return;
            TerminateWatcher(Watchers[directory.Path]);
            Watchers.Remove(directory.Path);
            SyncTaskManager.RemoveSyncTask(new SyncTask(directory.Path, directory.IncludeSubdirectories));
        }

        public void CreateWatcher(DataModel.Directory directory, bool doNotSync = true)
        {
            var rootPathDir = directory.Path;
            var includeSub = directory.IncludeSubdirectories;
            var watcher = CreateWatcher(rootPathDir, includeSub);
            // Assigning by key means a second call for the same path replaces the stored watcher
            // entry instead of throwing.
            Watchers[rootPathDir] = watcher;
            SyncTaskManager.AddSyncTask(new SyncTask(directory.Path, directory.IncludeSubdirectories), doNotSync);
            Log.Info($"Created FileSystemWatcher: RootPath = '{rootPathDir}'," +
                     $"InlcudeSubdirectories = '{includeSub}'");
        }

        private bool HasWatcher(DataModel.Directory directory)
        {
            if (Watchers == null || !Watchers.Any())
                return false;

            return (Watchers.Keys.Contains(directory.Path));
        }

        private void TerminateWatcher(FileSystemWatcher watcher)
        {
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }

        /// <summary>
        /// We periodically check FileWatchers in case changes to directories table happened
        /// during the run-time.
        /// </summary>
        private void OnFileWatchersTrackingTimer()
        {
            // Each run reads the full directories table and removes stale watchers before adding
            // new ones.
            using (var context = DatabaseManager.GetConnection())
            {
                try
                {
                    var directoriesList = context.Directories.ToList();

                    RemoveOldWatchers(directoriesList);

                    AddNewWatchers(directoriesList);
                }
                catch (Exception ex)
                {
                    Log.Error("Error occurred in OnFileWatchersTrackingTimer", ex);
                }
                finally
                {
                    // Rearmed even after a failure, so reconciliation keeps running on its
                    // interval.
                    _fileWatchersTrackingTimer.Change(ConfigHolder.GetConfig().FileWatchersTrackingTimer, Timeout.Infinite);
                }
            }
        }

        private void AddNewWatchers(List<DataModel.Directory> directoriesList)
        {
            foreach (var dir in directoriesList)
            {
                if (!Watchers.ContainsKey(dir.Path))
                {
                    // Uses the default doNotSync of true, as at startup.
                    CreateWatcher(dir);
                }
            }
        }

        private void RemoveOldWatchers(List<DataModel.Directory> directoriesList)
        {
            // ToDictionary throws on duplicate paths. The timer's catch would then log it, and
            // nothing is reconciled that round.
            var directoryDictionary = directoriesList.ToDictionary(directory => directory.Path);

            // The keys are copied with ToList so entries can be removed during the loop.
            foreach (var watcher in Watchers.Keys.ToList())
            {
                if (directoryDictionary.ContainsKey(watcher)) {
                    Log.Info("Skipping path: " + watcher + " from watchers to be removed");
                    continue;
                }
                var fileSystemWatcher = Watchers[watcher];
                // Read before disposal, so the SyncTask being removed carries the same path and
                // flag it was created with.
                var includeSubdirectories = fileSystemWatcher.IncludeSubdirectories;
                TerminateWatcher(fileSystemWatcher);
                Watchers.Remove(watcher);
                SyncTaskManager.RemoveSyncTask(new SyncTask(watcher, includeSubdirectories));
            }
        }

        private FileSystemWatcher CreateWatcher(string directory, bool includeSub)
        {
            // Setting Path to a directory that does not exist throws ArgumentException. At startup
            // this reaches the caller; from the timer it is logged.
            var watcher = new FileSystemWatcher()
            {
                Path = directory,
                IncludeSubdirectories = includeSub
            };

            watcher.Created += _fileWatcherEventManager.Watcher_Created;
            watcher.Changed += _fileWatcherEventManager.Watcher_Changed;
            watcher.Deleted += _fileWatcherEventManager.Watcher_Deleted;
            watcher.Renamed += _fileWatcherEventManager.Watcher_Rename;
            // Watches name, size and last-write changes. Raising is enabled only after all
            // handlers are attached.
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite;
            watcher.EnableRaisingEvents = true;

            return watcher;
        }
    }
}
