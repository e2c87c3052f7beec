using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlbeRix.IPC.Server;
using DordeLix.IPC;
using DordeLix.IPC.Client;
using DordeLix.IPC.Server;
using IxbeRex;
using IxbeRex.IPC;
using IxbeRex.IPC.Client;
using IxbeRex.IPC.Service.MyBackup;
using IxbeRex.Native;
using IxbeRex.Util;
using RenvaLia.IPC;
using RenvaLia.Logs;
using RenvaLia.Native;
using RenvaLia.Restart;
using RenvaLia.Util;
using RenvaLia.Util.Net;
using WorkDrive.Tests.FileSystem;
using WorkDrive.Tests.Framework;
using WorkDrive.Tests.StorageProvider;
using Xunit;

namespace WorkDrive.Tests.IPC
{
    /// <summary>
    /// The drive's IPC server started as WorkDriveClient starts it after the mount, over a drive whose driver callbacks
    /// the tests raise (<see cref="DriveRig"/>): the IPCServiceHelper over the drive's parts, WDWinClientIPCService over
    /// it with the tray's toggles, its secure wrapper hosted by ServiceHostIPCServer, and the port and mount point in
    /// the IPC metadata file that the clients read. A folder stands for the mounted drive; the programs run against
    /// the server get an app-data folder of their own (Mono's XDG_CONFIG_HOME), so that the metadata file is this
    /// server's alone among the runs on the machine.
    /// </summary>
    internal sealed class DriveServer : IDisposable
    {
        public readonly DriveRig Drive;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ipc-test-" + Guid.NewGuid().ToString("N"));
        public readonly string MountPoint;
        public readonly ManualSwitchAvailabilityTracker OfflineMode;
        public readonly WDWinClientIPCService Service;
        /// <summary>What the drive opened in the web browser.</summary>
        public readonly List<string> Opened = new List<string>();
        private readonly AggregatedAvailabilityTracker availability = new AggregatedAvailabilityTracker();
        private readonly IPCServer<IWDWinClientIPCService, int> server;

        public DriveServer(StoreFixture store)
        {
            Drive = new DriveRig(store);
            MountPoint = Directory.CreateDirectory(Path.Combine(folder, "drive")).FullName;
            OfflineMode = new ManualSwitchAvailabilityTracker(true, null);
            availability.Add(OfflineMode);
            var nativeOperations = new MonoNativeOperations();
            var helper = new IPCServiceHelper(MountPoint, true, true, Drive.UserInfo, Drive.Metadata, Drive.FetchFolderManager,
                Drive.JournalChanges, Drive.Favorites, Drive.FavoriteRefresher, Drive.Locks, Optional.Empty<ILogsUploadOrchestrator>(),
                nativeOperations, Drive.Cache, Drive.FileRecoverManager, Drive.Journal, Drive.Features, new RecordingNotification(),
                availability, OfflineMode, new WebBrowserOpener(Opened.Add), new CopyToClipboard(text => { }),
                new ApplicationRestarter(reason => { }), store.Metrics);
            // The tray's toggles (ToggleMenuItemFactory) return the state they switched to; no windows here.
            Service = new WDWinClientIPCService(MountPoint,
                new IPCOperationInvoker<IBackupWinClientIPCService>(() => IPCServiceClientFactory.Instantiate<IBackupWinClientIPCService>(
                    Constants.IPC_BACKUP_METADATA_FILE_PATH, "-:-")),
                Drive.Metadata,
                () => Drive.FavoriteRefresher.ToggleSyncFavoritesStatus(),
                () => Drive.Favorites.IsFavoritesSyncEnabled,
                () => !OfflineMode.ToggleAvailabilityStatus(),
                () => !OfflineMode.IsAvailable(),
                Optional.Empty<AlbeRix.Logs.ILogsUploadOrchestratorWithView>(),
                Optional.Empty<AlbeRix.Search.ISearchController>(),
                Drive.Features, Drive.JournalReader, Drive.Journal, helper, false, ServiceProviderExecutor.INSTANCE);

            // Mono's net.tcp does not authenticate the caller: a call has no caller's identity to check.
            DemandUserInvoker.demandUser = false;
            server = new ServiceHostIPCServer<IWDWinClientIPCService>(nativeOperations, new WDWinClientSecureIPCService(Service));
            int port = OnThreadOfItsOwn(server.Start);
            string metadataFile = Constants.IPC_METADATA_FILE_PATH.Replace(Constants.APP_DATA_ROOT, Path.Combine(folder, "appdata"));
            Directory.CreateDirectory(Path.GetDirectoryName(metadataFile));
            File.WriteAllText(metadataFile, port + "-:-" + MountPoint);
        }

        /// <returns>the path of a file of My Documents on the drive</returns>
        public string PathOf(string name) => MountPoint + Constants.MY_DOCUMENTS_PATH + Path.DirectorySeparatorChar + name;

        /// <summary>Puts documents into the user's My Documents in the store; the drive lists them as placeholders.</summary>
        /// <returns>their paths on the drive</returns>
        public string[] Put(params string[] names)
        {
            foreach (string name in names)
            {
                Drive.PutDocument(Drive.MyDocumentsId, name, new byte[] { 1, 2, 3 });
            }
            Drive.List(@"\My Documents");
            return names.Select(PathOf).ToArray();
        }

        /// <summary>Reads a file through the drive, which fetches the content of a placeholder.</summary>
        public void Read(string name)
        {
            IntPtr context = Drive.Open(@"\My Documents\" + name);
            Drive.Read(@"\My Documents\" + name, context);
            Drive.Close(@"\My Documents\" + name, context);
        }

        /// <summary>Creates and writes a new file through the drive; its journal entries wait for the journal reader.</summary>
        public string Write(string name)
        {
            var created = Drive.Create(@"\My Documents\" + name);
            Drive.Write(@"\My Documents\" + name, created.FileContext, new byte[] { 4, 5, 6 });
            Drive.Close(@"\My Documents\" + name, created.FileContext);
            return PathOf(name);
        }

        /// <summary>
        /// Runs a program of the solution (copied beside the tests) with mono, as the README says; a Windows Forms one
        /// with a display of Xvfb.
        /// </summary>
        /// <returns>its exit code, with what it printed to standard output and standard error</returns>
        public int Run(bool xvfb, string program, out string output, out string error, params string[] args)
        {
            var command = new List<string> { "mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) };
            command.AddRange(args);
            if (xvfb)
            {
                command.InsertRange(0, new[] { "xvfb-run", "-a" });
            }
            var start = new ProcessStartInfo(command[0], string.Join(" ", command.Skip(1).Select(arg => "\"" + arg + "\"")))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(folder, "appdata");
            using (Process process = Process.Start(start))
            {
                var stderr = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd().Trim();
                Assert.True(process.WaitForExit(120000), program + " did not exit");
                error = stderr.Result;
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Opens or closes a WCF host: Mono's transaction channel leaves its transaction scope on the thread that opens it.
        /// </summary>
        public static T OnThreadOfItsOwn<T>(Func<T> action)
        {
            return Task.Factory.StartNew(action, TaskCreationOptions.LongRunning).Result;
        }

        public void Dispose()
        {
            OnThreadOfItsOwn(() =>
            {
                server.Dispose();
                return 0;
            });
            availability.Dispose();
            Drive.Dispose();
            Directory.Delete(folder, true);
        }
    }
}
