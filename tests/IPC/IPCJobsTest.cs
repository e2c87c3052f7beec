using System.Linq;
using IxbeRex.Assets;
using IxbeRex.Settings;
using WorkDrive.Tests.StorageProvider;
using Xunit;

namespace WorkDrive.Tests.IPC
{
    /// <summary>
    /// The command-line tool and the shell extension (in the Explorer stand-in) run as programs against the drive's IPC
    /// server, started as the drive client starts it after the mount.
    /// </summary>
    [Collection(StoreFixture.COLLECTION)]
    public class IPCJobsTest
    {
        private readonly StoreFixture store;

        public IPCJobsTest(StoreFixture store)
        {
            this.store = store;
        }

        private static string Cli(DriveServer drive, params string[] args)
        {
            Assert.True(drive.Run(false, "CommandLineTool.exe", out string output, out string error, args) == 0, error);
            return output;
        }

        [Fact]
        public void TheCommandLineToolCallsTheDriveAndPrintsItsAnswers()
        {
            using (var drive = new DriveServer(store))
            {
                string[] paths = drive.Put("synced.txt", "favorite.txt");
                string synced = paths[0], favorite = paths[1], pending = drive.Write("pending.txt");
                drive.Read("synced.txt");

                Assert.Equal(drive.MountPoint, Cli(drive, "GetMountPoint"));
                Assert.Equal("True", Cli(drive, "CreateFavorite", favorite));
                Assert.Equal(new[] { "PRESENT", "SYNCING", "FAVORITE" }, new[] { synced, pending, favorite }.Select(path => Cli(drive, "GetResourceStatus", path)));
                Assert.Equal("", Cli(drive, "Lock", synced));
                Assert.Equal("LOCKED", Cli(drive, "GetResourceStatus", synced));
                Assert.StartsWith("MenuOptions=FAVORITE, LOCK, SHARE_IN_BROWSER, OPEN_IN_BROWSER, COPY_LINK, Parameters=[OrganizationId='acme', ResourceId='"
                    + drive.Drive.MetadataOf(@"\My Documents\synced.txt").Id + "', ResourceType='FILE', LockState='UNLOCKABLE', Favorite='False'",
                    Cli(drive, "GetContextMenuOptions", synced));
                Assert.Equal("", Cli(drive, "Unlock", synced));
                Assert.Equal("PRESENT", Cli(drive, "GetResourceStatus", synced));
                Assert.Equal("True", Cli(drive, "DeleteFavorite", favorite));
                Assert.Equal("PLACE_HOLDER", Cli(drive, "GetResourceStatus", favorite));
                Assert.Equal("True", Cli(drive, "SwitchOfflineModeStatus"));
                Assert.Equal("USER_SELECTED_OFFLINE_MODE", Cli(drive, "GetUnavailableReasons"));
                Assert.Equal("False", Cli(drive, "SwitchOfflineModeStatus"));
                Assert.Equal("", Cli(drive, "GetUnavailableReasons"));
                bool preview = AppSettings.EnablePreview;
                Assert.Equal((!preview).ToString(), Cli(drive, "SwitchPreviewModeStatus"));
                Assert.Equal(!preview, AppSettings.EnablePreview);
                Assert.Equal(preview.ToString(), Cli(drive, "SwitchPreviewModeStatus"));
                Assert.Empty(drive.Drive.Store.ListFavorites());
                Assert.False(drive.Drive.Locks.IsLocked(drive.Drive.MetadataOf(@"\My Documents\synced.txt").Id));

                Assert.NotEqual(0, drive.Run(false, "CommandLineTool.exe", out _, out string unknown, "RenameResource", synced));
                Assert.Contains("Field or method RenameResource not found on DordeLix.IPC.IWDWinClientIPCService", unknown);
                Assert.NotEqual(0, drive.Run(false, "CommandLineTool.exe", out _, out string count, "GetResourceStatus"));
                Assert.Contains("TargetParameterCountException", count);
            }
        }

        [Fact]
        public void ExplorerShowsTheOverlayOfEachStateAndAFilesMenuWhoseFavoriteItemMakesItAFavorite()
        {
            using (var drive = new DriveServer(store))
            {
                string[] paths = drive.Put("placeholder.txt", "present.txt", "favorite.txt", "locked.txt");
                string placeholder = paths[0], present = paths[1], favorite = paths[2], locked = paths[3], syncing = drive.Write("syncing.txt");
                drive.Read("present.txt");
                drive.Service.CreateFavorite(favorite);
                drive.Service.Lock(locked);

                int exit = drive.Run(true, "Explorer.exe", out string output, out string error,
                    placeholder, present, syncing, favorite, locked, "--invoke", StringResources.ContextMenu_FavoriteCreate);
                Assert.True(exit == 0, output + error);
                string[] lines = output.Split('\n').Select(line => line.TrimEnd()).ToArray();

                Assert.Equal(new[]
                {
                    placeholder + ": PlaceHolderIconOverlay", present + ": PresentIconOverlay", syncing + ": SyncingIconOverlay",
                    favorite + ": FavoriteIconOverlay", locked + ": LockIconOverlay"
                }, lines.Where(line => line.StartsWith(drive.MountPoint)));
                Assert.Equal(new[]
                {
                    "menu: " + StringResources.ContextMenu_MenuTitle, "menu:   " + StringResources.ContextMenu_CopyWebLink,
                    "menu:   " + StringResources.ContextMenu_OpenInWebBrowser, "menu:   " + StringResources.ContextMenu_Share,
                    "menu:   " + StringResources.ContextMenu_FavoriteCreate, "menu:   " + StringResources.ContextMenu_LockAndEdit
                }, lines.Where(line => line.StartsWith("menu:")));
                Assert.Equal("invoked: " + StringResources.ContextMenu_FavoriteCreate, lines.Last());
                Assert.Equal(new[] { drive.Drive.MetadataOf(@"\My Documents\favorite.txt").Id, drive.Drive.MetadataOf(@"\My Documents\placeholder.txt").Id }
                    .OrderBy(id => id), drive.Drive.Store.ListFavorites().Select(f => f.Id).OrderBy(id => id));
            }
        }
    }
}
