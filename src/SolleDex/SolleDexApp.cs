using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlbeRix.IPC.Server;
using Amazon.Workdocs.Drive.Backup.Application;
using Amazon.Workdocs.Drive.Backup.BlacklistedPath;
using Amazon.Workdocs.Drive.Backup.Controller;
using Amazon.Workdocs.Drive.Backup.Database;
using Amazon.Workdocs.Drive.Backup.DataModel;
using Amazon.Workdocs.Drive.Backup.MyBackupInfo;
using Amazon.Workdocs.Drive.Backup.QueueManager;
using Amazon.Workdocs.Drive.Backup.Restore;
using Amazon.Workdocs.Drive.Backup.RootPath;
using Amazon.Workdocs.Drive.Backup.UIDataModel;
using Amazon.Workdocs.Drive.Backup.UIDataModel.Restore;
using Amazon.Workdocs.Drive.Backup.Validator;
using Amazon.Workdocs.Drive.Backup.Watcher;
using Amazon.Workdocs.Drive.Backup.Workdocs;
using DordeLix.IPC;
using DordeLix.IPC.Client;
using IxbeRex;
using IxbeRex.IPC.Client;
using IxbeRex.IPC.Service.MyBackup;
using IxbeRex.Metrics;
using IxbeRex.Native;
using IxbeRex.SystemProperties;
using log4net;
using SolleDex.IPC;

namespace SolleDex
{
    /// <summary>
    /// The backup app: backs up the chosen folders into the mounted drive, answers the drive client over IPC and shows
    /// the backup window when asked.
    /// </summary>
    public class SolleDexApp
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SolleDexApp));

        private readonly bool showUI;
        private readonly ManualResetEventSlim exitRequested = new ManualResetEventSlim();
        private WDPathProvider pathProvider;
        private WDBackupInfoManager backupInfoManager;
        private Thread windowThread;

        internal BackupDirectoriesController Controller { get; private set; }

        public SolleDexApp(bool showUI)
        {
            this.showUI = showUI;
        }

        public void Run(string[] args)
        {
            Run(Constants.IPC_METADATA_FILE_PATH, Constants.IPC_BACKUP_METADATA_FILE_PATH);
        }

        /// <param name="ipcMetadataFilePath">the drive's port file, which the drive client writes after it mounts</param>
        /// <param name="ipcBackupMetadataFilePath">the backup app's port file, which the drive client reads</param>
        internal void Run(string ipcMetadataFilePath, string ipcBackupMetadataFilePath)
        {
            IIPCOperationInvoker<IWDIPCService> ipcOperationInvoker = new IPCOperationInvoker<IWDIPCService>(() =>
                IPCServiceClientFactory.Instantiate<IWDIPCService>(ipcMetadataFilePath));
            string mountPoint;
            try
            {
                mountPoint = ipcOperationInvoker.InvokeIpcServer(ipc => ipc.GetMountPoint());
            }
            catch (Exception e)
            {
                LOG.Error("The drive is not running; the backup app exits", e);
                if (showUI)
                {
                    MessageBox.Show("Amazon WorkDocs Drive is not running: " + e.Message, Constants.OPEN_BACKUP_UI_ERROR_TITLE);
                }
                return;
            }

            IMetricsReporter metricsReporter = new MetricsReporter(Constants.WIN_BACKUP_METRICS_SERVICE_NAME,
                Constants.VERSION.ToString(), Environment.OSVersion.ToString(), Environment.Version.ToString(), SystemType.PC,
                new NullRecorder());
            pathProvider = new WDPathProvider(mountPoint, new DriveLetterRootPathChanger());
            IBlacklistedPathValidator blacklistedPathValidator =
                new BlacklistedPathValidator(new DefaultBlacklistedPathsProvider(mountPoint));
            FileWatchersManager fileWatchersManager = new FileWatchersManager(blacklistedPathValidator);
            backupInfoManager = new WDBackupInfoManager(pathProvider, fileWatchersManager);
            ApplicationManager.Start(metricsReporter, ipcOperationInvoker, pathProvider, backupInfoManager,
                blacklistedPathValidator, fileWatchersManager);
            Controller = new BackupDirectoriesController(blacklistedPathValidator, backupInfoManager, fileWatchersManager);

            SolleDexIPCService service = new SolleDexIPCService();
            service.Providers.ExitAppProvider = exitRequested.Set;
            service.Providers.OpenBackupUIProvider = ShowWindow;
            using (var ipcServer = new ServiceHostIPCServer<IBackupIPCService>(new MonoNativeOperations(), service))
            {
                int port = ipcServer.Start();
                File.WriteAllText(ipcBackupMetadataFilePath, port + Constants.IPC_METADATA_SEPARATOR + mountPoint);
                LOG.Info("Backup app started over the drive at " + mountPoint);
                if (showUI)
                {
                    ShowWindow();
                }

                exitRequested.Wait();
                ApplicationManager.Stop();
            }
            LOG.Info("Backup app exits");
        }

        /// <returns>the folders of this machine that the drive holds a backup of</returns>
        internal List<BackupFolder> GetBackedUpFolders()
        {
            return backupInfoManager.GetBackupInfoFromWorkDrive(Environment.MachineName) ?? new List<BackupFolder>();
        }

        internal List<string> GetLastActivities()
        {
            using (BackupContext backupContext = DatabaseManager.GetConnection())
            {
                return new ActivityFeedManager(backupContext).Last5ActivityFeedItems();
            }
        }

        /// <summary>
        /// Copies the backups of the folders under <paramref name="restorePath"/> (their original place when it is
        /// empty), on <see cref="SolleDex.RestoreTask"/>.
        /// </summary>
        /// <returns>the validator's messages when the restore is refused, else null</returns>
        internal List<string> Restore(IEnumerable<BackupFolder> backupFolders, string restorePath)
        {
            var restoreRequest = new RestoreRequest
            {
                FoldersToRestoreList = backupFolders.Select(folder => UIBackupFolderBuilder.GetInstance()
                    .WithFolderPath(folder.FolderPath).WithFolderName(folder.FolderName)
                    .WithIsSystemFolder(folder.IsSystemFolder).WithSystemFolderType(folder.SystemFolderType)
                    .WithIsMarked(true).WithIsRestoreFolder(true).WithAlternatePath(restorePath).Build()).ToList(),
                RestorePath = restorePath,
                MachineName = Environment.MachineName
            };
            List<string> validationMessages = RestoreDirectoriesValidator.ValidateRestoreRequest(restoreRequest);
            if (validationMessages == null)
            {
                SolleDex.RestoreTask = Task.Run(() =>
                {
                    IRestoreManager restoreManager = new RestoreManager();
                    foreach (UIBackupFolder folder in restoreRequest.FoldersToRestoreList)
                    {
                        restoreManager.Restore(pathProvider.GenerateBackupPath(folder.FolderPath), folder.RestorePath,
                            restoreRequest.MachineName);
                    }
                    return restoreRequest.FoldersToRestoreList;
                });
            }
            return validationMessages;
        }

        /// <summary>
        /// Shows the backup window on a thread of its own, unless it is open; closing it leaves the app running.
        /// </summary>
        private void ShowWindow()
        {
            lock (exitRequested)
            {
                if (windowThread != null && windowThread.IsAlive)
                {
                    return;
                }
                windowThread = new Thread(() => Application.Run(new BackupForm(this))) { IsBackground = true };
                windowThread.SetApartmentState(ApartmentState.STA);
                windowThread.Start();
            }
        }
    }
}
