using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.Threading;
using AlbeRix.IPC.Server;
using DordeLix.IPC;
using IxbeRex;
using IxbeRex.IPC;
using IxbeRex.Util;
using RenvaLia.Cache.Model;
using WorkDrive.Tests.StorageProvider;
using Xunit;

namespace WorkDrive.Tests.IPC
{
    /// <summary>
    /// The rules that the drive's IPC answers rest on: a resource's status and lock state for each state of the cache,
    /// the menu's flags for a file, a folder and the drive's root, and the secure service's check of the caller.
    /// </summary>
    [Collection(StoreFixture.COLLECTION)]
    public class IPCRulesTest
    {
        private readonly StoreFixture store;

        public IPCRulesTest(StoreFixture store)
        {
            this.store = store;
        }

        private static int Flags(params MenuOption[] options) => options.Aggregate(0, (mask, option) => mask | (int)option);

        [Fact]
        public void StatusAndLockStateFollowTheCacheState()
        {
            using (var drive = new DriveServer(store))
            {
                drive.Drive.Store.CreateFolder(drive.Drive.MyDocumentsId, "Folder");
                drive.Drive.Store.CreateFolder(drive.Drive.MyDocumentsId, "Starred");
                string[] paths = drive.Put("placeholder.txt", "present.txt", "favorite.txt", "mine.txt", "theirs.txt");
                drive.Read("present.txt");
                string pending = drive.Write("pending.txt");
                Assert.True(drive.Service.CreateFavorite(paths[2]) && drive.Service.CreateFavorite(drive.PathOf("Starred")));
                drive.Service.Lock(paths[3]);
                // Another user's lock, as a listing of the folder records it.
                drive.Drive.Locks.Update(drive.Drive.MetadataOf(@"\My Documents\theirs.txt").Id, Optional.Of(new ResourceLock("lock", "someone else")));

                var expected = new[]
                {
                    Tuple.Create(paths[0], ResourceStatus.PLACE_HOLDER, LockState.LOCKABLE),
                    Tuple.Create(paths[1], ResourceStatus.PRESENT, LockState.LOCKABLE),
                    Tuple.Create(paths[2], ResourceStatus.FAVORITE, LockState.LOCKABLE),
                    Tuple.Create(paths[3], ResourceStatus.LOCKED, LockState.UNLOCKABLE),
                    Tuple.Create(paths[4], ResourceStatus.LOCKED, LockState.LOCKED),
                    Tuple.Create(pending, ResourceStatus.SYNCING, LockState.UNKNOWN),
                    Tuple.Create(drive.PathOf("Folder"), ResourceStatus.UNKNOWN, LockState.LOCKABLE),
                    Tuple.Create(drive.PathOf("Starred"), ResourceStatus.FAVORITE, LockState.LOCKABLE),
                    Tuple.Create(drive.MountPoint, ResourceStatus.UNKNOWN, LockState.UNKNOWN),
                    Tuple.Create("/elsewhere/file.txt", ResourceStatus.UNKNOWN, LockState.UNKNOWN)
                };
                Assert.Equal(expected, expected.Select(e => Tuple.Create(e.Item1, drive.Service.GetResourceStatus(e.Item1),
                    drive.Service.GetContextMenuOptions(e.Item1).Params.LockState)));
                Assert.Empty(drive.Opened);
            }
        }

        [Fact]
        public void MenuFlagsFollowTheResourceAndTheOfflineMode()
        {
            using (var drive = new DriveServer(store))
            {
                drive.Drive.Store.CreateFolder(drive.Drive.MyDocumentsId, "Folder");
                string file = drive.Put("file.txt")[0];
                Func<string, ContextMenuOption> options = drive.Service.GetContextMenuOptions;

                Assert.Equal(Flags(MenuOption.COPY_LINK, MenuOption.OPEN_IN_BROWSER, MenuOption.SHARE_IN_BROWSER, MenuOption.FAVORITE, MenuOption.LOCK),
                    options(file).ContextMenuOptions);
                Assert.Equal(Flags(MenuOption.COPY_LINK, MenuOption.OPEN_IN_BROWSER, MenuOption.FAVORITE), options(drive.PathOf("Folder")).ContextMenuOptions);
                Assert.Equal(Flags(MenuOption.COPY_LINK, MenuOption.OPEN_IN_BROWSER), options(drive.MountPoint + Constants.MY_DOCUMENTS_PATH).ContextMenuOptions);
                ContextMenuOption root = options(drive.MountPoint);
                Assert.Equal(Flags(MenuOption.DEREGISTER_DRIVE, MenuOption.PREFERENCES, MenuOption.USER_GUIDE, MenuOption.LOGOUT,
                    MenuOption.OPEN_DRIVE_IN_BROWSER, MenuOption.OFFLINE_MODE, MenuOption.SHOW_ABOUT, MenuOption.SYNC_FAVORITES), root.ContextMenuOptions);
                Assert.Equal(Tuple.Create("acme", "DRIVE", false), Tuple.Create(root.Params.OrganizationId, root.Params.ResourceType, root.Params.IsOfflineModeEnable));

                Assert.True(drive.Service.SwitchOfflineModeStatus());
                root = options(drive.MountPoint);
                Assert.Equal(Flags(MenuOption.DEREGISTER_DRIVE, MenuOption.PREFERENCES, MenuOption.USER_GUIDE), root.ContextMenuOptions);
                Assert.True(root.Params.IsOfflineModeEnable);
                Assert.Equal(0, options(file).ContextMenuOptions);
            }
        }

        [Fact]
        public void TheSecureServiceServesEachOperationOnlyToTheDrivesUser()
        {
            using (var drive = new DriveServer(store))
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                // Hosted as ServiceHostIPCServer hosts it.
                var host = new ServiceHost(new WDWinClientSecureIPCService(drive.Service));
                host.AddServiceEndpoint(typeof(IWDWinClientIPCService), new NetTcpBinding(), IPCServiceConstants.GetServiceAddress(port));
                DriveServer.OnThreadOfItsOwn(() =>
                {
                    host.Open();
                    return 0;
                });
                IPrincipal principal = Thread.CurrentPrincipal;
                try
                {
                    var operations = host.ChannelDispatchers.Cast<ChannelDispatcher>().SelectMany(dispatcher => dispatcher.Endpoints)
                        .SelectMany(endpoint => endpoint.DispatchRuntime.Operations).ToList();
                    var contract = new[] { typeof(IWDWinClientIPCService) }.Concat(typeof(IWDWinClientIPCService).GetInterfaces())
                        .SelectMany(type => type.GetMethods()).Where(method => method.IsDefined(typeof(OperationContractAttribute), false));
                    Assert.Equal(contract.Select(method => method.Name).OrderBy(name => name),
                        operations.Where(operation => operation.Invoker is DemandUserInvoker).Select(operation => operation.Name).OrderBy(name => name));

                    IOperationInvoker getMountPoint = operations.Single(operation => operation.Name == "GetMountPoint").Invoker;
                    DemandUserInvoker.demandUser = true;
                    Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("someone else"), null);
                    Assert.Throws<SecurityException>(() => getMountPoint.Invoke(host.SingletonInstance, new object[0], out _));
                    Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(WindowsIdentity.GetCurrent().Name), null);
                    Assert.Equal(drive.MountPoint, getMountPoint.Invoke(host.SingletonInstance, new object[0], out _));
                }
                finally
                {
                    Thread.CurrentPrincipal = principal;
                    DemandUserInvoker.demandUser = false;
                    DriveServer.OnThreadOfItsOwn(() =>
                    {
                        host.Close();
                        return 0;
                    });
                }
            }
        }
    }
}
