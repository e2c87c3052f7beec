using System;
using System.Linq;
using IxbeRex.Native;
using RenvaLia.StorageProvider;
using RenvaLia.Sync;
using WorkDrive.Tests.StorageProvider;
using Xunit;

namespace WorkDrive.Tests.FileSystem
{
    /// <summary>
    /// The rules that the drive's file jobs rest on: how a folder listing follows the store, which paths are
    /// refused, and how a file's references and hard link carry its changes to the store.
    /// </summary>
    [Collection(StoreFixture.COLLECTION)]
    public class DriveRulesTest
    {
        private readonly StoreFixture store;

        public DriveRulesTest(StoreFixture store)
        {
            this.store = store;
        }

        [Fact]
        public void AListingFollowsTheStoreOnceTheFolderIsFetchedAgainButKeepsAnOpenFile()
        {
            using (var drive = new DriveRig(store))
            {
                FileMetadata gone = drive.PutDocument(drive.MyDocumentsId, "gone.txt", store.RandomBytes(10));
                FileMetadata renamed = drive.PutDocument(drive.MyDocumentsId, "old-name.txt", store.RandomBytes(20));
                FileMetadata open = drive.PutDocument(drive.MyDocumentsId, "open.txt", store.RandomBytes(30));
                drive.List(@"\My Documents");
                IntPtr context = drive.Open(@"\My Documents\open.txt");
                drive.Store.DeleteDocument(gone.Id, false);
                drive.Store.DeleteDocument(open.Id, false);
                drive.Store.MoveDocument(renamed.Id, drive.MyDocumentsId, "new-name.txt");

                // Within the folder's cache TTL, the listing is the cache's.
                Assert.Equal(new[] { "gone.txt", "old-name.txt", "open.txt" }, drive.List(@"\My Documents").Keys);

                drive.FetchFolderManager.FetchFolder(DriveRig.Relative(@"\My Documents"), store.Metrics.CreateReport("Fetch"), true);
                Assert.Equal(new[] { "new-name.txt", "open.txt" }, drive.List(@"\My Documents").Keys);
                Assert.Equal(renamed.Id, drive.MetadataOf(@"\My Documents\new-name.txt").Id);

                drive.Close(@"\My Documents\open.txt", context);
                drive.FetchFolderManager.FetchFolder(DriveRig.Relative(@"\My Documents"), store.Metrics.CreateReport("Fetch"), true);
                Assert.Equal(new[] { "new-name.txt" }, drive.List(@"\My Documents").Keys);
            }
        }

        [Fact]
        public void APathOrNameLongerThanItsLimitIsRefused()
        {
            using (var drive = new DriveRig(store))
            {
                drive.List(@"\My Documents");
                string longName = new string('n', 256);
                string underFolderLimit = @"\My Documents\" + new string('f', 248 - 14);
                string overFolderLimit = underFolderLimit + "g";

                Assert.Equal(206, drive.Create(@"\My Documents\" + longName).ResultCode);
                Assert.Equal(206, drive.Create(@"\My Documents\" + new string('d', 200) + @"\" + new string('e', 100)).ResultCode);
                Assert.Equal(206, drive.Create(overFolderLimit, DriveRig.DIRECTORY).ResultCode);
                var folder = drive.Create(underFolderLimit, DriveRig.DIRECTORY);
                var file = drive.Create(overFolderLimit);
                Assert.Equal(new[] { 0, 0 }, new[] { folder.ResultCode, file.ResultCode });
                drive.Close(overFolderLimit, file.FileContext);
                Assert.Equal(206, drive.Rename(overFolderLimit, @"\My Documents\" + longName));

                Assert.Equal(new[] { Actions.CreateFolder, Actions.Create }, drive.Journal.GetAllEntries().Select(e => e.Action).ToArray());
            }
        }

        [Fact]
        public void AnOpenFileStaysReferencedUntilCloseAndItsContentIsSynchronizedFromItsHardLink()
        {
            using (var drive = new DriveRig(store))
            {
                drive.List(@"\My Documents");
                byte[] content = store.RandomBytes(500);
                var created = drive.Create(@"\My Documents\draft.txt");
                drive.Write(@"\My Documents\draft.txt", created.FileContext, content);
                long fileId = new MonoNativeOperations().GetFileId(drive.CacheFile(@"\My Documents\draft.txt"));
                Assert.Equal(fileId, new MonoNativeOperations().GetFileId(drive.HardLinks.GetHardLinkPath(fileId)));

                Assert.Equal(0, drive.Rename(@"\My Documents\draft.txt", @"\My Documents\final.txt"));
                drive.Synchronize();

                Assert.Equal(new[] { "final.txt" }, drive.StoreNames(drive.MyDocumentsId));
                Assert.Equal(content, drive.Download(drive.MetadataOf(@"\My Documents\final.txt").Id));
                Assert.True(drive.IsReferenced(@"\My Documents\final.txt"));
                drive.Close(@"\My Documents\final.txt", created.FileContext);
                Assert.False(drive.IsReferenced(@"\My Documents\final.txt"));
            }
        }
    }
}
