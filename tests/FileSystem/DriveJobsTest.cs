using System;
using System.IO;
using System.Linq;
using CBFS_Connect;
using RenvaLia.Cache.Model;
using RenvaLia.FeatureManager.FeatureFetcher;
using RenvaLia.StatusMonitor;
using RenvaLia.StorageProvider;
using RenvaLia.Sync;
using WorkDrive.Tests.StorageProvider;
using WorkDrive.Tests.Sync;
using Xunit;
using ResourceType = RenvaLia.Cache.Model.ResourceType;

namespace WorkDrive.Tests.FileSystem
{
    /// <summary>
    /// The drive's file jobs, through the driver's callbacks on the CBFS stand-in, over the local WorkDocs store.
    /// </summary>
    [Collection(StoreFixture.COLLECTION)]
    public class DriveJobsTest
    {
        private readonly StoreFixture store;

        public DriveJobsTest(StoreFixture store)
        {
            this.store = store;
        }

        [Fact]
        public void ListingShowsTheRootAndTheFoldersAndDocumentsOfAFolderAsPlaceholders()
        {
            using (var drive = new DriveRig(store))
            {
                drive.Store.CreateFolder(drive.MyDocumentsId, "Reports");
                drive.PutDocument(drive.MyDocumentsId, "plan.txt", store.RandomBytes(1234));

                Assert.Equal(new[] { "My Documents", "Shared With Me" }, drive.List(@"\").Keys);
                var entries = drive.List(@"\My Documents");

                Assert.Equal(new[] { "Reports", "plan.txt" }, entries.Keys);
                Assert.Equal(FileAttributes.Directory, (FileAttributes)entries["Reports"].Attributes & FileAttributes.Directory);
                Assert.Equal(1234, entries["plan.txt"].Size);
                Assert.Equal(ResourceState.PLACEHOLDER, drive.MetadataOf(@"\My Documents\plan.txt").State);
                Assert.Equal(0, new FileInfo(drive.CacheFile(@"\My Documents\plan.txt")).Length);
            }
        }

        [Fact]
        public void ReadingADocumentFetchesItsContentIntoTheCache()
        {
            using (var drive = new DriveRig(store))
            {
                byte[] content = store.RandomBytes(10000);
                drive.PutDocument(drive.MyDocumentsId, "data.bin", content);
                const string path = @"\My Documents\data.bin";
                drive.List(@"\My Documents");
                var statuses = new Recorder<FileSyncStatus>();
                drive.Cache.Subscribe(statuses);

                IntPtr context = drive.Open(path);
                Assert.Equal(content, drive.Read(path, context));
                drive.Close(path, context);

                Assert.Equal(new[] { FileSyncState.Syncing, FileSyncState.Downloaded }, statuses.Events.Select(s => s.State).ToArray());

                Assert.Equal(content, File.ReadAllBytes(drive.CacheFile(path)));
                Assert.Equal(ResourceState.PRESENT, drive.MetadataOf(path).State);
            }
        }

        [Fact]
        public void CreatedWrittenRenamedMovedAndDeletedFilesAreJournaledAndSynchronized()
        {
            using (var drive = new DriveRig(store))
            {
                drive.List(@"\My Documents");
                byte[] content = store.RandomBytes(3000);
                var created = drive.Create(@"\My Documents\notes.txt");
                drive.Write(@"\My Documents\notes.txt", created.FileContext, content);
                drive.Close(@"\My Documents\notes.txt", created.FileContext);
                var folder = drive.Create(@"\My Documents\Archive", DriveRig.DIRECTORY);
                drive.Close(@"\My Documents\Archive", folder.FileContext);
                Assert.Equal(new[] { 0, 0 }, new[] { created.ResultCode, folder.ResultCode });

                Assert.Equal(new[] { Actions.Create, Actions.Update, Actions.CreateFolder }, drive.Synchronize());
                FileMetadata notes = drive.Store.FetchDocumentMetadata(drive.MetadataOf(@"\My Documents\notes.txt").Id);
                Assert.Equal(content, drive.Download(notes.Id));
                Assert.Equal(new[] { "Archive", "notes.txt" }, drive.StoreNames(drive.MyDocumentsId));

                Assert.Equal(0, drive.Rename(@"\My Documents\notes.txt", @"\My Documents\todo.txt"));
                Assert.Equal(0, drive.Rename(@"\My Documents\todo.txt", @"\My Documents\Archive\todo.txt"));
                Assert.Equal(new[] { Actions.Move, Actions.Move }, drive.Synchronize());
                FileMetadata moved = drive.Store.FetchDocumentMetadata(notes.Id);
                Assert.Equal("todo.txt", moved.Name);
                Assert.Equal(drive.MetadataOf(@"\My Documents\Archive").Id, moved.ParentFolderId);

                drive.Delete(@"\My Documents\Archive\todo.txt");
                Assert.Equal(new[] { Actions.Delete }, drive.Synchronize());
                Assert.Empty(drive.StoreNames(moved.ParentFolderId));
            }
        }

        [Fact]
        public void ANameTheValidatorRefusesAndACreateInTheRootAreRefused()
        {
            // The WorkDocs validator checks names only with these features on.
            using (var drive = new DriveRig(store, null, FeatureName.PerformResourceNameValidation, FeatureName.PerformAllowedCharsValidation))
            {
                drive.List(@"\My Documents");

                var invalid = drive.Create(@"\My Documents\a:b.txt");
                var inRoot = drive.Create(@"\x.txt");

                Assert.Equal(123, invalid.ResultCode);
                Assert.Equal(5, inRoot.ResultCode);
                Assert.Equal(IntPtr.Zero, invalid.FileContext);
                Assert.False(File.Exists(drive.CacheFile(@"\My Documents\a:b.txt")) || File.Exists(drive.CacheFile(@"\x.txt")));
                Assert.Empty(drive.Journal.GetAllEntries());
            }
        }

        [Fact]
        public void GarbageCollectionEvictsAnUnreferencedFileAndKeepsAnOpenOne()
        {
            // Files are evicted once not accessed for longer than the TTL: none here.
            using (var drive = new DriveRig(store, options => options.NonAccessedTimeToLiveMin = 0))
            {
                drive.PutDocument(drive.MyDocumentsId, "closed.txt", store.RandomBytes(100));
                drive.PutDocument(drive.MyDocumentsId, "open.txt", store.RandomBytes(200));
                drive.List(@"\My Documents");
                IntPtr closed = drive.Open(@"\My Documents\closed.txt");
                drive.Read(@"\My Documents\closed.txt", closed);
                drive.Close(@"\My Documents\closed.txt", closed);
                IntPtr open = drive.Open(@"\My Documents\open.txt");
                drive.Read(@"\My Documents\open.txt", open);

                drive.GarbageCollector.Collect(store.Metrics.CreateReport("GC"));

                Assert.Equal(ResourceState.PLACEHOLDER, drive.MetadataOf(@"\My Documents\closed.txt").State);
                Assert.Equal(0, new FileInfo(drive.CacheFile(@"\My Documents\closed.txt")).Length);
                Assert.Equal(ResourceState.PRESENT, drive.MetadataOf(@"\My Documents\open.txt").State);
                Assert.Equal(200, new FileInfo(drive.CacheFile(@"\My Documents\open.txt")).Length);
                drive.Close(@"\My Documents\open.txt", open);
            }
        }

        [Fact]
        public void AFavoriteFolderIsRefreshedWithTheDocumentsAddedToItInTheStore()
        {
            using (var drive = new DriveRig(store, options => options.IsFavoritesSyncEnabled = true))
            {
                LocalFolderMetadata team = drive.Store.CreateFolder(drive.MyDocumentsId, "Team");
                drive.Store.CreateFavorite(team.Id, ResourceType.FOLDER);
                Assert.Empty(drive.List(@"\My Documents\Team"));
                drive.PutDocument(team.Id, "added.txt", store.RandomBytes(50));

                Assert.Equal(1, drive.FavoriteRefresher.RefreshResources(false).Result);

                Assert.Equal(ResourceState.PLACEHOLDER, drive.MetadataOf(@"\My Documents\Team\added.txt").State);
                Assert.Equal(50, drive.List(@"\My Documents\Team")["added.txt"].Size);
            }
        }

        [Fact]
        public void AFileThatTheTempFilesConfigMarksLocalOnlyIsNotSynchronized()
        {
            // Local-only files are recognized only with this feature on.
            using (var drive = new DriveRig(store, null, FeatureName.TempFileHandling))
            {
                drive.List(@"\My Documents");
                const string path = @"\My Documents\~WRD0001.tmp";
                var created = drive.Create(path, processName: "WINWORD.EXE");
                Assert.Equal(0, created.ResultCode);
                drive.Write(path, created.FileContext, new byte[10]);
                drive.Close(path, created.FileContext);

                Assert.Equal(new[] { Actions.CreateLocal, Actions.Update }, drive.Synchronize());

                Assert.Empty(drive.StoreNames(drive.MyDocumentsId));
                Assert.Equal(ResourceState.LOCAL, drive.MetadataOf(path).State);
            }
        }

        [Fact]
        public void MountingWithThePlaceholderLicenceKeyIsRefusedByTheDriver()
        {
            using (var drive = new DriveRig(store))
            {
                var refused = Assert.Throws<ECBFSConnectError>(() => drive.Drive.Mount(store.Metrics.CreateReport("Mount")));
                Assert.Equal(CBFSConnect.ERROR_INVALID_LICENSE, refused.ErrorCode);
            }
        }
    }
}
