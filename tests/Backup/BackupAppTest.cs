using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using AlbeRix.IPC.Server;
using Amazon.Workdocs.Drive.Backup;
using Amazon.Workdocs.Drive.Backup.BlacklistedPath;
using Amazon.Workdocs.Drive.Backup.Config;
using Amazon.Workdocs.Drive.Backup.DAO;
using Amazon.Workdocs.Drive.Backup.Database;
using Amazon.Workdocs.Drive.Backup.DataModel;
using Amazon.Workdocs.Drive.Backup.MyBackupInfo;
using Amazon.Workdocs.Drive.Backup.QueueProcessors;
using Amazon.Workdocs.Drive.Backup.RootPath;
using Amazon.Workdocs.Drive.Backup.Sync;
using Amazon.Workdocs.Drive.Backup.UIDataModel;
using Amazon.Workdocs.Drive.Backup.Validator;
using Amazon.Workdocs.Drive.Backup.Workdocs;
using DordeLix.IPC;
using DordeLix.IPC.Client;
using IxbeRex.Assets;
using IxbeRex.IPC;
using IxbeRex.IPC.Client;
using IxbeRex.IPC.Service.MyBackup;
using IxbeRex.Native;
using SolleDex;
using WorkDrive.Tests.StorageProvider;
using Xunit;
using Constants = IxbeRex.Constants;
using Directory = System.IO.Directory;

namespace WorkDrive.Tests.Backup
{
    /// <summary>
    /// The backup app's jobs, run through the app as SolleDex.exe starts it (ApplicationManager, the controller, the
    /// backup IPC server) over a folder that stands for the mounted drive, with the drive's IPC server answering as
    /// it does after a mount. One class: the backup engine and its database are static; in the drive's collection, as
    /// the drive's clean start deletes the backup app's data.
    /// </summary>
    [Collection(StoreFixture.COLLECTION)]
    public class BackupAppTest : IDisposable
    {
        private static readonly TimeSpan WAIT = TimeSpan.FromSeconds(40);

        private readonly string folder = Path.Combine(Path.GetTempPath(), "backup-test-" + Guid.NewGuid());
        private readonly string drive;
        private readonly string driveMetadata;
        private readonly string backupMetadata;
        private readonly ServiceHostIPCServer<IWDIPCService> driveServer;
        private SolleDexApp app;
        private Thread appThread;

        public BackupAppTest()
        {
            drive = NewFolder("drive");
            driveMetadata = Path.Combine(folder, Constants.IPC_METADATA_FILE_NAME);
            backupMetadata = Path.Combine(folder, Constants.IPC_BACKUP_METADATA_FILE_NAME);
            string database = Path.Combine(BackupLibConstants.BackupDbFolderPath, BackupLibConstants.DB_FILE_NAME);
            if (File.Exists(database))
            {
                File.Delete(database);
            }

            var service = new MountedDriveIPCService();
            service.Providers.GetMountPointProvider = () => drive;
            service.Providers.UnavailableReasonsProvider = () => "";
            service.Providers.GetFileContentModifiedTimeProvider = path => File.GetLastWriteTimeUtc(path);
            driveServer = new ServiceHostIPCServer<IWDIPCService>(new MonoNativeOperations(), service);
            File.WriteAllText(driveMetadata, driveServer.Start() + Constants.IPC_METADATA_SEPARATOR + drive);
        }

        public void Dispose()
        {
            if (appThread != null && appThread.IsAlive)
            {
                ExitApp();
            }
            driveServer.Dispose();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ChosenFoldersAreBackedUpIntoTheDrive()
        {
            StartApp();
            Assert.Contains(app.Controller.GetWatchedDirectoriesList(), listed => listed.IsSystemFolder && !listed.IsMarked
                && listed.FolderPath == Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            string documents = NewFolder("documents"), photos = NewFolder("photos");

            Assert.Null(Choose(documents, photos));

            Assert.Equal(new[] { documents, photos }, app.Controller.GetWatchedDirectoriesList()
                .Where(listed => listed.IsMarked).Select(listed => listed.FolderPath).OrderBy(path => path));
            Assert.Equal(new[] { documents, photos }, app.GetBackedUpFolders().Select(backedUp => backedUp.FolderPath).OrderBy(path => path));
            string created = Write(documents, "a.txt", "one"), renamed = Path.Combine(documents, "b.txt");
            WaitUntil(() => File.ReadAllText(BackupOf(created)) == "one");
            File.Move(created, renamed);
            WaitUntil(() => File.ReadAllText(BackupOf(renamed)) == "one");
            File.Delete(renamed);
            WaitUntil(() => Queued("DELETE", renamed, true));
            Assert.Equal("one", File.ReadAllText(BackupOf(renamed)));
            Assert.Equal(new[] { "Upload complete: " + renamed, "Upload complete: " + created }, app.GetLastActivities()
                .Select(activity => activity.Substring(activity.IndexOf("Upload complete: ", StringComparison.Ordinal))));
        }

        [Fact]
        public void ARefusedChoiceGetsTheValidatorsMessage()
        {
            StartApp();
            string root = Path.GetPathRoot(folder), documents = NewFolder("documents"), letters = NewFolder("documents/letters");
            Assert.Equal(new[] { string.Format(StringResources.Backup_Root_Path_Error, root) }, Choose(root));
            Assert.Null(Choose(documents));

            Assert.Equal(new[] { $"The folder '{letters}' is inside the backed up folder '{documents}'." }, Choose(letters));
            Assert.Equal(new[] { $"The folder '{drive}' cannot be backed up." }, Choose(drive));
            string driveData = Path.Combine(Constants.APP_DATA_PATH, "logs");
            Assert.Equal(new[] { string.Format(StringResources.Backup_Blacklisted_Path_Error, driveData) }, Choose(driveData));
            string sibling = NewFolder("documents2");
            Assert.Null(Choose(sibling));
            Assert.Equal(new[] { documents, sibling }, app.Controller.GetWatchedDirectoriesList().Where(listed => listed.IsMarked)
                .Select(listed => listed.FolderPath).OrderBy(path => path));
        }

        [Fact]
        public void PauseLeavesTheDriveAsItWasAndResumeCatchesUp()
        {
            StartApp();
            string documents = NewFolder("documents");
            Assert.Null(Choose(documents));
            string[] driveBefore = Directory.GetFileSystemEntries(drive, "*", SearchOption.AllDirectories);

            app.Controller.UpdateBackupStatus(false);
            string file = Write(documents, "a.txt", "one");
            WaitUntil(() => Queued("UPLOAD", file, false));
            Thread.Sleep(2 * ConfigHolder.GetConfig().ActionTimer);

            Assert.False(app.Controller.GetBackStatus());
            Assert.Equal(driveBefore, Directory.GetFileSystemEntries(drive, "*", SearchOption.AllDirectories));
            app.Controller.UpdateBackupStatus(true);
            WaitUntil(() => File.ReadAllText(BackupOf(file)) == "one");
        }

        [Fact]
        public void ExitAppEndsTheAppAndTheResyncCopiesAFileChangedMeanwhile()
        {
            StartApp();
            string documents = NewFolder("documents");
            Assert.Null(Choose(documents));
            string file = Write(documents, "a.txt", "one");
            WaitUntil(() => File.ReadAllText(BackupOf(file)) == "one");

            ExitApp();
            File.WriteAllText(file, "two");
            StartApp();
            Thread.Sleep(2 * ConfigHolder.GetConfig().ActionTimer);
            Assert.Equal("one", File.ReadAllText(BackupOf(file)));

            // The resync timer, due two minutes after the start, fired now.
            var syncTimer = (Timer)typeof(SyncTaskManager).GetField("_syncTaskTimer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            syncTimer.Change(0, Timeout.Infinite);
            WaitUntil(() => File.ReadAllText(BackupOf(file)) == "two");
        }

        [Fact]
        public void RestoreCopiesABackedUpFolderToANewPath()
        {
            StartApp();
            string documents = NewFolder("documents"), letters = NewFolder("documents/letters"), target = NewFolder("restored");
            Assert.Null(Choose(documents));
            string letter = Write(letters, "a.txt", "one"), note = Write(documents, "b.txt", "two");
            WaitUntil(() => File.Exists(BackupOf(letter)) && File.Exists(BackupOf(note)));
            Assert.Equal(new[] { StringResources.No_Folders_Marked_To_Restore_Message }, app.Restore(new BackupFolder[0], target));

            Assert.Null(app.Restore(app.GetBackedUpFolders(), target));
            global::SolleDex.SolleDex.RestoreTask.Wait();

            string restored = Path.Combine(target, documents.Substring(Path.GetPathRoot(documents).Length));
            Assert.Equal("one", File.ReadAllText(Path.Combine(restored, "letters", "a.txt")));
            Assert.Equal("two", File.ReadAllText(Path.Combine(restored, "b.txt")));
        }

        [Fact]
        public void WithoutARunningDriveTheAppExits()
        {
            File.Delete(driveMetadata);

            new SolleDexApp(false).Run(driveMetadata, backupMetadata);

            Assert.False(File.Exists(backupMetadata));
        }

        [Fact]
        public void EventsMergeWithTheChangesStillStaged()
        {
            DatabaseManager.SetupDatabase(folder);
            using (BackupContext context = DatabaseManager.GetConnection())
            {
                AddEvent(context, "Create", null, "/d/a.txt");
                AddEvent(context, "Delete", null, "/d/c.txt");
                new EventQueueProcessor(context).ProcessEventQueue();
                context.SaveChanges();
                AddEvent(context, "Change", null, "/d/a.txt");
                AddEvent(context, "Rename", "/d/a.txt", "/d/b.txt");
                AddEvent(context, "Create", null, "/e/c.txt");
                AddEvent(context, "Create", null, "/e/a.txt");
                new EventQueueProcessor(context).ProcessEventQueue();
                context.SaveChanges();

                Assert.Equal(new[] { "UPLOAD  -> /d/b.txt", "MOVE /d/c.txt -> /e/c.txt", "UPLOAD  -> /e/a.txt" }, context.StagingQueue
                    .OrderBy(staged => staged.StagingQueueId).Select(staged => $"{staged.Action} {staged.OldFilePath} -> {staged.FilePath}"));
                Assert.All(context.EventQueue, processed => Assert.True(processed.IsComplete));
            }
        }

        [Fact]
        public void StagingPassesOnOneUploadOfTheFilesThatMayBeBackedUp()
        {
            DatabaseManager.SetupDatabase(folder);
            using (BackupContext context = DatabaseManager.GetConnection())
            {
                var staging = new StagingQueueDao(context);
                foreach (string path in new[] { "/d/a.tmp", Path.Combine(drive, "a.txt"), "/d/a.txt", "/d/a.txt" })
                {
                    staging.AddStagingQueue("UPLOAD", null, null, path, Path.GetFileName(path));
                }
                context.SaveChanges();

                new StagingQueueProcessor(context, new BlacklistedPathValidator(new DefaultBlacklistedPathsProvider(drive)))
                    .ProcessStagingQueue();
                context.SaveChanges();

                Assert.Equal(new[] { "/d/a.txt" }, context.ActionQueue.Select(action => action.FilePath));
                Assert.All(context.StagingQueue, processed => Assert.True(processed.IsComplete));
            }
        }

        /// <summary>
        /// Starts the app as SolleDex.exe False does, and waits until its IPC server is up.
        /// </summary>
        private void StartApp()
        {
            File.Delete(backupMetadata);
            app = new SolleDexApp(false);
            appThread = new Thread(() => app.Run(driveMetadata, backupMetadata));
            appThread.Start();
            WaitUntil(() => File.Exists(backupMetadata));
        }

        /// <summary>
        /// Calls ExitApp over the backup IPC server, as the drive client does, and waits until the app has ended.
        /// </summary>
        private void ExitApp()
        {
            new IPCOperationInvoker<IBackupWinClientIPCService>(() =>
                    IPCServiceClientFactory.Instantiate<IBackupWinClientIPCService>(backupMetadata))
                .InvokeIpcServer(ipc => ipc.ExitApp());
            Assert.True(appThread.Join(WAIT));
        }

        /// <summary>
        /// Adds the new folders to the window's list, checked, and saves it.
        /// </summary>
        private List<string> Choose(params string[] paths)
        {
            return app.Controller.UpdateWatchedDirectories(app.Controller.GetWatchedDirectoriesList()
                .Concat(paths.Select(path => UIBackupFolderBuilder.GetInstance().WithFolderPath(path)
                    .WithFolderName(Path.GetFileName(path)).WithIsMarked(true).Build())).ToList());
        }

        private string BackupOf(string path)
        {
            return Path.Combine(drive, "My Documents", "My Backup", Environment.MachineName, path.TrimStart('/'));
        }

        private static bool Queued(string action, string path, bool isComplete)
        {
            using (BackupContext context = DatabaseManager.GetConnection())
            {
                return context.ActionQueue.Any(queued => queued.Action == action && queued.FilePath == path && queued.IsComplete == isComplete);
            }
        }

        private static void AddEvent(BackupContext context, string changeType, string oldPath, string path)
        {
            new EventQueueDao(context).AddEventQueue(changeType, oldPath, Path.GetFileName(oldPath), path, Path.GetFileName(path));
            context.SaveChanges();
        }

        private string NewFolder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(folder, name)).FullName;
        }

        private static string Write(string directory, string name, string content)
        {
            string path = Path.Combine(directory, name);
            File.WriteAllText(path, content);
            return path;
        }

        private static void WaitUntil(Func<bool> condition)
        {
            DateTime deadline = DateTime.UtcNow + WAIT;
            while (true)
            {
                try
                {
                    if (condition())
                    {
                        return;
                    }
                }
                catch (IOException)
                {
                }
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// The drive's IPC service as the drive client serves it after a mount (test double of WDWinClientIPCService).
        /// </summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        public class MountedDriveIPCService : WDIPCService
        {
            public MountedDriveIPCService() : base(ServiceProviderExecutor.INSTANCE)
            {
            }
        }
    }
}
