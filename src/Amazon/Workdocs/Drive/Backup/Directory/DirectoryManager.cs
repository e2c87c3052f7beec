/*
 * Keeps the set of tracked directories in the directory store in step with file watchers and three
 * work queues. Adding a directory first rejects a path that is already tracked or is a folder
 * inside a tracked one, then stores a record that includes subdirectories, then creates a watcher.
 * Removing a directory deletes its record, then every action, staging and event queue row for the
 * directory itself or any file below it, then removes its watcher. Watcher errors are logged and
 * swallowed, so store changes stay in place either way. UpdateTrackingDirectories removes before
 * it adds, and CleanupDeletedDirectories drops entries whose folder is gone from disk.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using Amazon.Workdocs.Drive.Backup.Config;
using Amazon.Workdocs.Drive.Backup.DAO;
using Amazon.Workdocs.Drive.Backup.DataModel;
using Amazon.Workdocs.Drive.Backup.Watcher;
using log4net;

namespace Amazon.Workdocs.Drive.Backup.Directory
{
    using Directory = Amazon.Workdocs.Drive.Backup.DataModel.Directory;

    public class DirectoryManager : IDirectoryManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DirectoryManager));
        private readonly IStagingQueueDao _stagingQueueDao;
        private readonly IEventQueueDao _eventQueueDao;
        private readonly IActionQueueDao _actionQueueDao;
        private readonly IDirectoryDao _directoryDao;
        private readonly FileWatchersManager _fileWatchersManager;

        /// <summary>
        /// Builds concrete DAOs over one shared BackupContext; the internal constructor takes the
        /// interfaces so other implementations can be passed in.
        /// </summary>
        public DirectoryManager(BackupContext backupContext, FileWatchersManager fileWatchersManager) : this(fileWatchersManager,
            new StagingQueueDao(backupContext),
            new EventQueueDao(backupContext),
            new ActionQueueDao(backupContext),
            new DirectoryDao(backupContext))
        {
        }

        internal DirectoryManager(FileWatchersManager fileWatchersManager, IStagingQueueDao stagingQueueDao, 
            IEventQueueDao eventQueueDao, IActionQueueDao actionQueueDao, IDirectoryDao directoryDao)
        {
            _fileWatchersManager = fileWatchersManager;
            _stagingQueueDao = stagingQueueDao;
            _eventQueueDao = eventQueueDao;
            _actionQueueDao = actionQueueDao;
            _directoryDao = directoryDao;
        }

        /// <summary>
        ///     Retrieves the current list of paths being tracked by Drive Backup
        /// </summary>
        public ISet<string> GetTrackedDirectoriesSet()
        {
            // The result is an immutable snapshot with the default string comparer, so paths
            // differing only in letter case count as different entries.
            var directoriesSet = _directoryDao.GetDirectories().Select(entry => entry.Path).ToImmutableHashSet();
            return directoriesSet;
        }

        /// <summary>
        ///     Stops tracking directories that no longer exist on disk
        /// </summary>
        public void CleanupDeletedDirectories()
        {
            // Looping over a snapshot lets RemoveTrackingDirectory change the store without
            // disturbing the enumeration.
            var currentList = GetTrackedDirectoriesSet();

            foreach (var directory in currentList)
            {
                if (System.IO.Directory.Exists(directory)) continue;
                RemoveTrackingDirectory(directory);
                Log.Info($"Folder no longer exists; removed from watched directories: {directory}");
            }
        }

        public void UpdateTrackingDirectories(ISet<string> existingDirectoriesToRemoveSet,
            ISet<string> newDirectoriesToAddSet)
        {
            // Removing first means a path present in both sets is dropped and then re-added,
            // because validation no longer finds it tracked.
            RemoveTrackingDirectories(existingDirectoriesToRemoveSet);
            AddTrackingDirectories(newDirectoriesToAddSet);
        }

        private void AddTrackingDirectories(ISet<string> newDirectoriesToAddSet)
        {
            if (newDirectoriesToAddSet == null || newDirectoriesToAddSet.Count == 0) return;

            foreach (var directory in newDirectoriesToAddSet)
            {
                // An already-tracked path makes validation throw; that exception leaves this loop,
                // so directories added earlier stay and the rest are skipped.
                AddTrackingDirectory(directory, true);
            }
        }

        private void AddTrackingDirectory(string path, bool subdirectories)
        {
            ValidatePathIsNotAlreadyWatched(path);

            Log.Info($"adding '{path}' to Directory tracking");

            var directory = new Directory
            {
                Path = path,
                IncludeSubdirectories = subdirectories
            };

            // The record is saved before the watcher exists; if creating the watcher fails, the
            // directory stays tracked in the store with no watcher.
            _directoryDao.AddDirectory(directory);

            try
            {
                _fileWatchersManager.CreateWatcher(directory, false);
            }
            catch (Exception e)
            {
                Log.Error("Error occurred while creating watcher for path: " + path, e);
            }
        }

        private void RemoveTrackingDirectories(ISet<string> existingDirectoriesToRemoveSet)
        {
            if (existingDirectoriesToRemoveSet == null || existingDirectoriesToRemoveSet.Count == 0) return;

            foreach (var directory in existingDirectoriesToRemoveSet)
            {
                RemoveTrackingDirectory(directory);
            }
        }

        private void RemoveTrackingDirectory(string path)
        {
            // When no record matches the path, this is null, yet queue rows under the path are
            // still deleted and null is handed to RemoveWatcher.
            var directory = RemoveEntryFromDirectories(path);
            RemoveActionQueueEntries(path);
            RemoveStagingQueueEntries(path);
            RemoveEventQueueEntries(path);

            try
            {
                _fileWatchersManager.RemoveWatcher(directory);
            }
            catch (Exception e)
            {
                Log.Error("Error occurred while removing watcher for path: " + path, e);
            }
        }

        private Directory RemoveEntryFromDirectories(string path)
        {
            Expression<Func<Directory, bool>> predicate = x => x.Path == path;
            // The path must match the stored string exactly, letter case included; with no match
            // the store is left untouched.
            if (!_directoryDao.ContainsAny(predicate)) return null;

            var directoryQueryObject = _directoryDao.GetSingleByPredicate(predicate);
            _directoryDao.Remove(directoryQueryObject);

            return directoryQueryObject;
        }

        private void RemoveActionQueueEntries(string path)
        {
            Log.Info($"removing '{path}' from Action Queue");

            // The trailing separator keeps sibling folders with a shared start out of the match:
            // for C:\Docs the prefix is C:\Docs\, so C:\Docs\a.txt matches and C:\Docs2\a.txt does
            // not.
            var prefix = ChildPrefix(path);
            Expression<Func<ActionQueue, bool>> predicate = x => x.FilePath == path || x.FilePath.StartsWith(prefix);
            if (!_actionQueueDao.ContainsAny(predicate)) return;

            var predicates = new Expression<Func<ActionQueue, bool>>[] { predicate };
            // Rows are fetched with the single predicate and then deleted one at a time.
            var actionQueues = _actionQueueDao.GetActionQueuesByPredicates(predicates, null, getDistinctRows: false);
            foreach (var actionQueue in actionQueues)
            {
                _actionQueueDao.Remove(actionQueue);
            }
        }

        private void RemoveEventQueueEntries(string path)
        {
            Log.Info($"removing '{path}' from Event Queue");

            var prefix = ChildPrefix(path);
            // Same exact-or-below match as the action queue, applied to event rows.
            Expression<Func<EventQueue, bool>> predicate = x => x.FilePath == path || x.FilePath.StartsWith(prefix);
            if (!_eventQueueDao.ContainsAny(predicate)) return;

            var predicates = new Expression<Func<EventQueue, bool>>[] { predicate };
            var eventsQueues = _eventQueueDao.GetEventQueuesByPredicates(predicates, null);
            foreach (var eventQueue in eventsQueues)
            {
                _eventQueueDao.Remove(eventQueue);
            }
        }

        private void RemoveStagingQueueEntries(string path)
        {
            Log.Info($"removing '{path}' from Staging Queue");

            var prefix = ChildPrefix(path);
            // Same exact-or-below match, applied to staging rows.
            Expression<Func<StagingQueue, bool>> predicate = x => x.FilePath == path || x.FilePath.StartsWith(prefix);
            if (!_stagingQueueDao.ContainsAny(predicate)) return;

            var predicates = new Expression<Func<StagingQueue, bool>>[] { predicate };
            var stagingQueues = _stagingQueueDao.GetStagingQueuesByPredicates(predicates, null, getDistinctRows: false);
            foreach (var stagingQueue in stagingQueues)
            {
                _stagingQueueDao.Remove(stagingQueue);
            }
        }

        private static string ChildPrefix(string path)
        {
            var separator = Path.DirectorySeparatorChar.ToString();
            // C:\Docs becomes C:\Docs\, while C:\ already ends in a separator and stays C:\ rather
            // than becoming C:\\.
            return path.EndsWith(separator) ? path : path + separator;
        }

        /// <summary>
        /// Lower-cases both sides and returns true on the first deny-list entry that appears
        /// anywhere within the path, not only at its start.
        /// </summary>
        private bool CheckUserProfileExclusions(string filePath)
        {
            var userProfileDenyList = ConfigHolder.GetConfig().UserProfileDeny;

            foreach (var path in userProfileDenyList)
            {
                if (!filePath.ToLower().Contains(path.ToLower())) continue;
                Log.Debug($"UserProfileExclusion: comparison '{filePath.ToLower()}'" +
                          $" match: '{path.ToLower()}'");
                return true;
            }

            return false;
        }

        private void ValidatePathIsNotAlreadyWatched(string path)
        {
            // Only tracked directories that are a case-insensitive string prefix of the new path
            // are examined, so adding a parent of a tracked directory passes this check.
            var directories = GetTrackedDirectoriesSet();
            foreach (var directory in directories)
            {
                if (!path.ToLower().StartsWith(directory.ToLower())) continue;
                Log.Debug($"Possible Match: path:{path}, directory:{directory}");
                // An exact match, ignoring letter case, is rejected outright.
                if (path.ToLower() == directory.ToLower())
                {
                    Log.Warn($"{path} is already in Directories table");
                    throw new Exception($"Directory '{path}' is already being tracked by Backup.");
                }

                // Walks every folder on disk below the tracked directory; C:\Docs2 passes the
                // prefix test for C:\Docs but equals none of its subfolders, so it is allowed.
                foreach (var subDirectory in System.IO.Directory.EnumerateDirectories(directory, "*", SearchOption.AllDirectories))
                {
                    if (path.ToLower() != subDirectory.ToLower()) continue;
                    Log.Warn($"{path} is a child of a watched directory");
                    throw new Exception($"Directory '{subDirectory}' is already being tracked by Backup.");
                }
            }
        }
    }
}
