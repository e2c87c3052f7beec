using System;
using System.IO;
using log4net;
using System.Collections.Generic;
using Amazon.Workdocs.Drive.Backup.DAO;
using DordeLix.IPC;
using Amazon.Workdocs.Drive.Backup.DataModel;
using IxbeRex.IPC.Client;
using Amazon.Workdocs.Drive.Backup.Workdocs;

namespace Amazon.Workdocs.Drive.Backup.Sync
{
    class SyncManager : ISyncManager
    {
        public SyncManager(BackupContext backupContext, WDPathProvider wDPathProvider, IIPCOperationInvoker<IWDIPCService> ipcOperationInvoker)
        {
            _directoryDao = new DirectoryDao(backupContext);
            _stagingQueueDao = new StagingQueueDao(backupContext);
            this.wDPathProvider = wDPathProvider;
            this._ipcOperationInvoker = ipcOperationInvoker;
        }

        private readonly IDirectoryDao _directoryDao;
        private readonly IStagingQueueDao _stagingQueueDao;
        private readonly WDPathProvider wDPathProvider;
        private readonly IIPCOperationInvoker<IWDIPCService> _ipcOperationInvoker;
        private static readonly ILog Log = LogManager.GetLogger(typeof(SyncManager));

        /// <summary>      
        /// Syncs local file tree with remote file tree
        /// </summary>
        /// <param name="localPath">Local file system directory path</param>
        /// <param name="includeSubdirectories">Whether files in sub-directories are synced too</param>
        public void LocalRemoteSync(string localPath, bool includeSubdirectories)
        {
            Log.Debug("Backup sync called for localPath: " + localPath);
            // Guard to ensure only directories (and their sub-dirs) the user wants backed-up
            // are stored in the remote directory. The app configures the local backup directory by
            // default, and it is not always desirable for the remote directory to contain all the copied folders.
            if (!_directoryDao.ContainsAny(x => x.Path == localPath))
            {
                Log.Info("Skipping sync as local path: " + localPath + " as it is not a tracked directory");
                return;
            }

            var localTreeDictionary = PrepareLocalFileTreeDictionary(localPath, includeSubdirectories);
            var remoteTree = PrepareRemoteFileTree(localPath);
            foreach (var entry in localTreeDictionary)
            {
                var localFilePath = entry.Key;
                var remoteFilePath = entry.Value;
                var backupInfo = new FileInfo(localFilePath);
                if (!remoteTree.Contains(remoteFilePath))
                {
                    // Local File needs to be re-uploaded
                    _stagingQueueDao.AddStagingQueue("UPLOAD", null, null, backupInfo.FullName, backupInfo.Name);
                }
                else
                {
                    if (IsFileUpdated(localFilePath, remoteFilePath))
                    {
                        _stagingQueueDao.AddStagingQueue("UPLOAD", null, null, backupInfo.FullName, backupInfo.Name);
                    }
                    remoteTree.Remove(remoteFilePath);
                }
            }
        }

        /// <summary>
        /// Detect if a local file has been updated since the file at @backupPath was backed up
        /// It is NOT safe to use this method if the remote file does not exist.
        /// </summary>
        /// <param name="localFilePath">Local File</param>
        /// <param name="backupPath">Associated backup path to inspect</param>
        /// <returns>True if file is updated</returns>
        private bool IsFileUpdated(string localFilePath, string backupPath)
        {
            var lastModifiedTimeInUtc = _ipcOperationInvoker.InvokeIpcServer<DateTime?>(
                ipc => ipc.GetFileContentModifiedTime(backupPath));

            if (!lastModifiedTimeInUtc.HasValue)
            {
                return true;
            }
            return File.GetLastWriteTime(localFilePath).ToUniversalTime().Ticks
                   > lastModifiedTimeInUtc.Value.ToUniversalTime().Ticks;
        }

        /// <summary>
        /// Prepares the remote tree 
        /// </summary>
        /// <returns>List of file paths representing the remote file tree</returns>
        private ISet<string> PrepareRemoteFileTree(string localPath)
        {
            ISet<string> remoteTree = new HashSet<string>();
            string backupDirectoryPath = wDPathProvider.GenerateBackupPath(localPath);
            try
            {
                var di = new DirectoryInfo(backupDirectoryPath);
                foreach (var f in di.GetFiles("*", SearchOption.AllDirectories))
                {
                    remoteTree.Add(f.FullName);
                }
            }
            catch (DirectoryNotFoundException)
            {
                Log.Error($"Remote Directory {backupDirectoryPath} not present.");
            }
            // DO NOT log remote tree - contains personally identifiable information
            Log.Debug($"Enumerated {remoteTree.Count} remote files");
            return remoteTree;
        }

        /// <summary>
        /// Prepares the local tree 
        /// </summary>
        /// <returns>Dictionary of file paths and their backup path counterpart. Representing the local file tree</returns>
        private Dictionary<string, String> PrepareLocalFileTreeDictionary(string localPath, bool includeSubdirectories)
        {
            Dictionary<string, String> localTreeDictionary = new Dictionary<string, String>();
            var di = new DirectoryInfo(localPath);
            var localTree = GetAccessibleFiles(di, includeSubdirectories);
            try
            {
                foreach (var f in localTree)
                {
                    try
                    {
                        var backupPath = wDPathProvider.GenerateBackupPath(f.FullName);
                        // DO NOT log local tree - contains personally identifiable information
                        Log.Debug($"Values: {f.FullName}, {backupPath}");
                        localTreeDictionary.Add(f.FullName, backupPath);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.Message);
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Error(ex.Message);
            }
            // DO NOT log local dictionary - contains personally identifiable information
            Log.Debug($"Enumerated {localTreeDictionary.Count} local files");
            return localTreeDictionary;
        }

        private static List<FileInfo> GetAccessibleFiles(DirectoryInfo di, bool includeSubdirectories)
        {
            var files = new List<FileInfo>();
            try
            {
                files.AddRange(di.GetFiles("*.*"));
                if (includeSubdirectories)
                {
                    foreach (var sub in di.GetDirectories())
                    {
                        files.AddRange(GetAccessibleFiles(sub, true));
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Error(ex.Message);
            }
            return files;
        }
    }
}
