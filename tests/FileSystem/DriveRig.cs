using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Amazon;
using CBFS_Connect;
using IxbeRex.Assets;
using IxbeRex.Cache;
using IxbeRex.Native;
using IxbeRex.SystemProperties;
using IxbeRex.User;
using IxbeRex.Util;
using RenvaLia;
using RenvaLia.Cache;
using RenvaLia.Cache.Model;
using RenvaLia.Data;
using RenvaLia.Discovery;
using RenvaLia.FeatureManager;
using RenvaLia.FeatureManager.FeatureFetcher;
using RenvaLia.FileSystem;
using RenvaLia.FileSystem.Close;
using RenvaLia.FileSystem.Create;
using RenvaLia.FileSystem.Delete;
using RenvaLia.FileSystem.Open;
using RenvaLia.FileSystem.Read;
using RenvaLia.FileSystem.RenameOrMove;
using RenvaLia.FileSystem.Util;
using RenvaLia.FileSystem.Write;
using RenvaLia.Journal;
using RenvaLia.Logs;
using RenvaLia.Reference;
using RenvaLia.StorageProvider;
using RenvaLia.StorageProvider.WorkDocs;
using RenvaLia.StorageProvider.WorkDocs.Auth;
using RenvaLia.Sync;
using RenvaLia.TempFiles;
using RenvaLia.TempFiles.Config;
using RenvaLia.Util.Net;
using RenvaLia.Validator;
using WorkDrive.Tests.StorageProvider;
using Xunit;
using Constants = IxbeRex.Constants;
using ResourceType = RenvaLia.Cache.Model.ResourceType;

namespace WorkDrive.Tests.FileSystem
{
    /// <summary>
    /// A newly signed-in user's drive over the local WorkDocs store, its parts created as WorkDriveFramework.Initialize and
    /// WorkDriveClient create them, its cache and databases in a temp folder (CacheManagerFactory.Create instead of the
    /// builder, which takes the user's app-data folders); the driver's callbacks are raised on the drive's CBFS stand-in.
    /// </summary>
    internal sealed class DriveRig : IDisposable
    {
        public const uint DIRECTORY = 0x10, DELETE = 0x00010000, GENERIC_WRITE = 0x40000000;

        private readonly StoreFixture store;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "drive-test-" + Guid.NewGuid().ToString("N"));
        private readonly IDatabaseProvider databaseProvider;

        /// <summary>The signed-in user's provider, to put documents in the store and look at it.</summary>
        public readonly IStorageProvider Store;
        public readonly string MyDocumentsId;
        public readonly IJournal Journal;
        public readonly IJournalReader JournalReader;
        public readonly ICacheManager Cache;
        public readonly IReferenceManager<long> References;
        public readonly IPathConverter PathConverter;
        public readonly IMetadataManager Metadata;
        public readonly IHardLinkManager HardLinks;
        public readonly GarbageCollector GarbageCollector;
        public readonly IAsyncFetchFolderManager FetchFolderManager;
        public readonly FavoriteResourceRefresher FavoriteRefresher;
        public readonly Drive Drive;
        /// <summary>The parts that the drive's IPC service reads beside the ones above.</summary>
        public readonly UserInfo UserInfo;
        public readonly IFeatureManager Features;
        public readonly JournalChangeReferenceManager JournalChanges;
        public readonly LockManager Locks;
        public readonly IFavoriteDataManager Favorites;
        public readonly IFileRecoverManager FileRecoverManager;

        /// <param name="features">the only features on (each test says why it needs them)</param>
        public DriveRig(StoreFixture store, Action<Options> configure = null, params FeatureName[] features)
        {
            this.store = store;
            Directory.CreateDirectory(folder);
            Store = store.SignIn("drive-" + Guid.NewGuid().ToString("N"), store.NewSettingsFile(), out _);
            MyDocumentsId = Store.GetUserProfile().RootFolderId;

            // The options the code reads: command-line defaults, Windows' path limits (WinClientConstants isn't here), no journal timer.
            var options = new Options
            {
                ReaderPeriodSec = 0, NonAccessedTimeToLiveMin = 3, FolderMetadataTimeToLiveSec = 60, UserProfileTimeToLiveMin = 30,
                MetadataCacheMaxSize = 100000, DedupingJournalCacheSize = 10000, FavRefreshAndAsynFolderFetchTps = 15,
                TempFilesConfigRequestTimeoutSec = 5, TempFilesConfigCacheTTLMin = 60, ConnectionPoolSize = 5, ConnectionTtlInMinutes = 60,
                IsFavoritesSyncEnabled = false, LongPathSupportedFeature = false, MaxPathLength = 260, MaxFolderPathLength = 248,
                MaxPathComponentLength = 255, PathLengthEvalType = PathLengthEvalType.Chars
            };
            configure?.Invoke(options);
            var featureManager = Features = new FeatureManager(TimeSpan.FromHours(1), store.Metrics,
                new StaticFeatureFetcher(features.ToDictionary(f => f, f => true)));
            featureManager.Initialize();

            // The drive's start: the factory reuses the tokens that the sign-in persisted.
            IStorageProvider storageProvider = new WorkDocsStorageProviderFactory("Tests", store.Metrics).Create(null, options,
                new StaticAvailabilityTracker(), Optional.Of<IOrganizationInfoProvider>(new StaticOrganizationInfoProvider("acme", new Discovery())),
                new List<IAuthCodeProvider>(), new List<IRefreshTokenProvider>(), AuthMethod.LoginV2, out UserInfo, out _,
                out var permissionsManagerFactory, out var resourceNameValidatorFactory, out _);
            storageProvider.FeatureManager = featureManager;
            var availability = new StaticAvailabilityTracker();
            INativeOperations nativeOperations = new MonoNativeOperations();

            var journalChangeManager = JournalChanges = new JournalChangeReferenceManager();
            References = new ReferenceCountSynchronizationManager<long>();
            var lockManager = Locks = new LockManager(storageProvider);
            var pathValidator = new PathValidator(options.MaxPathLength.Value, options.MaxFolderPathLength.Value,
                options.MaxPathComponentLength.Value, options.PathLengthEvalType.Value);
            IResourceNameValidator resourceValidator = resourceNameValidatorFactory(Optional.Of<IFeatureManager>(featureManager));
            string dbPath = Path.Combine(folder, "WorkDrive.sqlite");
            databaseProvider = DatabaseProviderFactory.CreateMetadataDbProvider(dbPath, featureManager,
                TimeSpan.FromMinutes(options.ConnectionTtlInMinutes), options.ConnectionPoolSize);
            var journalDb = DatabaseProviderFactory.CreateJournalDbProvider(dbPath);
            Journal = new DedupingJournal(options.DedupingJournalCacheSize, featureManager,
                () => new DirectSqliteJournal(journalDb, options.CleanStart), store.Metrics);
            Journal.EntryAddedEvent += journalChangeManager.EntryAddedEventHandler;
            Journal.EntryCompletedEvent += journalChangeManager.EntryCompletedEventHandler;

            string cacheData = Path.Combine(folder, "data");
            var throttleManager = new ThrottleManager(options.FavRefreshAndAsynFolderFetchTps, DefaultTimeProvider.INSTANCE);
            var fileSystemOperations = DefaultFileSystemOperations.INSTANCE;
            ICacheManager cacheManager = Cache = CacheManagerFactory.Create(cacheData, Path.Combine(folder, "backup"),
                Path.Combine(folder, "recovered"), "W:", options.CleanStart, options.CleanCache, options.IsFavoritesSyncEnabled,
                options.LongPathSupportedFeature, () => { }, databaseProvider, TimeSpan.FromMinutes(options.NonAccessedTimeToLiveMin),
                TimeSpan.FromSeconds(options.FolderMetadataTimeToLiveSec), storageProvider, Journal, journalChangeManager,
                References, lockManager, pathValidator, store.Metrics, RetryStrategies.DEFAULT_READ_RETRY_STRATEGY,
                RetryStrategies.DEFAULT_WRITE_RETRY_STRATEGY, DefaultTimeProvider.INSTANCE, nativeOperations, fileSystemOperations,
                availability, options.MetadataCacheMaxSize, featureManager, throttleManager, out PathConverter, out Metadata,
                out Favorites, out GarbageCollector, out HardLinks, out FileRecoverManager, out FetchFolderManager);

            IPermissionsManager permissionsManager = new EnhancedPermissionsManager(featureManager,
                permissionsManagerFactory(Metadata, lockManager, nativeOperations, PathConverter, fileSystemOperations));
            var incidenceLogManager = new IncidenceLogManager(SystemType.PC, "", "", StorageProviderType.WorkDocs,
                Path.Combine(folder, "incidences.txt"), _ => { }, _ => { }, null);
            var resultHandler = new JournalReaderResultHandler(featureManager, (IEnhancedPermissionsManager)permissionsManager, incidenceLogManager);
            JournalReader = JournalReaderFactory.Create(options, Journal, Metadata, storageProvider, cacheManager, References, true,
                featureManager, resultHandler, store.Metrics, availability, out _);

            // WorkDriveFramework.CreateTempFilesManager: the config service is not reachable here, so the embedded config is used.
            var tempFilesManager = new TempFilesManager(new TempFilesConfigManager(
                    new HttpTempFilesConfigFetcher(Constants.TEMP_FILES_CONFIG_PATHS[Constants.BUILD_TYPE], options.TempFilesConfigRequestTimeoutSec, availability),
                    new StaticTempFilesConfigFetcher(FileResources.TempFilesConfig), TimeSpan.FromMinutes(options.TempFilesConfigCacheTTLMin), null),
                featureManager, new List<LocalOnlyDecider>(), false, store.Metrics);

            // WorkDriveClient: the file system's managers, the file system and the drive.
            var userProfile = new CachedEntity<UserProfile>(TimeSpan.FromMinutes(options.UserProfileTimeToLiveMin),
                current => storageProvider.GetUserProfile());
            var referenceHelper = new FileSystemReferenceHelper(featureManager, HardLinks, References);
            var updateMetadataHelper = new UpdateMetadataHelper(PathConverter, Metadata, nativeOperations);
            var fileSystem = new FileSystemManager(cacheData, new List<string>(), PathConverter, FetchFolderManager, nativeOperations,
                cacheManager, pathValidator, Metadata, permissionsManager, GarbageCollector, userProfile, store.Metrics, "WorkDocs",
                Environment.UserName + "-acme", availability, featureManager, options.StorageProvider,
                new OpenFileOrFolderManager(PathConverter, nativeOperations, permissionsManager, referenceHelper, Metadata, featureManager, journalChangeManager),
                new CreateFileOrFolderManager(pathValidator, resourceValidator, permissionsManager, tempFilesManager, HardLinks, Journal, referenceHelper),
                new CloseFileOrFolderManager(referenceHelper),
                new WriteFileManager(PathConverter, cacheManager, permissionsManager, Journal, referenceHelper, updateMetadataHelper, nativeOperations),
                new ReadFileManager(PathConverter, FetchFolderManager, featureManager),
                new DeleteFileOrFolderManager(Journal, PathConverter, permissionsManager, Metadata),
                new RenameOrMoveFileOrFolderManager(Journal, PathConverter, HardLinks, Metadata, nativeOperations, permissionsManager,
                    pathValidator, resourceValidator, referenceHelper, updateMetadataHelper, featureManager));
            Drive = new Drive(fileSystem, FetchFolderManager, "DranoRel", "CBFS_RUNTIME_LICENSE_KEY_PLACEHOLDER", "W:\\",
                options.MaxPathComponentLength.Value);
            FavoriteRefresher = new FavoriteResourceRefresher(Favorites, storageProvider, cacheManager, userProfile,
                store.Metrics, new FavoriteResourceRefresherStorageInMemory());
        }

        public FileMetadata PutDocument(string folderId, string name, byte[] bytes)
        {
            ResourceMetadata metadata = new ResourceMetadata.Builder(DefaultTimeProvider.INSTANCE).SetType(ResourceType.FILE)
                .SetState(ResourceState.PRESENT).SetSize(bytes.Length).SetCreatedDate(DateTime.Now).SetLastUpdatedDate(DateTime.Now).Build();
            using (FileStream content = store.TempFile(bytes))
            {
                return Store.CreateDocument(metadata, folderId, name, content, content.Name);
            }
        }

        public byte[] Download(string documentId)
        {
            using (Stream content = Store.DownloadDocument(documentId))
            using (var copy = new MemoryStream())
            {
                content.CopyTo(copy);
                return copy.ToArray();
            }
        }

        public List<string> StoreNames(string folderId)
        {
            Store.ListFolder(folderId, out var folders, out var documents);
            return folders.Select(f => f.Name).Concat(documents.Select(d => d.Name)).OrderBy(n => n, StringComparer.Ordinal).ToList();
        }

        /// <summary>The file's cache file, from a driver path.</summary>
        public string CacheFile(string driverPath) => PathConverter.ToFullPath(Relative(driverPath));

        public static string Relative(string driverPath) => driverPath.Replace('\\', Path.DirectorySeparatorChar);

        public ResourceMetadata MetadataOf(string driverPath) => Metadata.Get(Relative(driverPath));

        /// <returns>each entry of the folder's listing by name (in ordinal order), as the driver lists it</returns>
        public SortedDictionary<string, CBFSConnectEnumerateDirectoryEventArgs> List(string driverPath)
        {
            var entries = new SortedDictionary<string, CBFSConnectEnumerateDirectoryEventArgs>(StringComparer.Ordinal);
            IntPtr context = IntPtr.Zero;
            while (true)
            {
                var e = Drive.Connect.RaiseEnumerateDirectory(new CBFSConnectEnumerateDirectoryEventArgs { DirectoryName = driverPath, EnumerationContext = context });
                Assert.Equal(0, e.ResultCode);
                context = e.EnumerationContext;
                if (!e.FileFound)
                {
                    break;
                }
                entries.Add(e.FileName, e);
            }
            Drive.Connect.RaiseCloseDirectoryEnumeration(new CBFSConnectCloseDirectoryEnumerationEventArgs { DirectoryName = driverPath, EnumerationContext = context });
            return entries;
        }

        public CBFSConnectCreateFileEventArgs Create(string driverPath, uint attributes = 0, string processName = null)
        {
            return Drive.Connect.RaiseCreateFile(new CBFSConnectCreateFileEventArgs { FileName = driverPath, DesiredAccess = GENERIC_WRITE,
                Attributes = attributes, ProcessName = processName });
        }

        public IntPtr Open(string driverPath, uint desiredAccess = 0)
        {
            var e = Drive.Connect.RaiseOpenFile(new CBFSConnectOpenFileEventArgs { FileName = driverPath, DesiredAccess = desiredAccess });
            Assert.Equal(0, e.ResultCode);
            return e.FileContext;
        }

        public void Close(string driverPath, IntPtr context)
        {
            Assert.Equal(0, Drive.Connect.RaiseCloseFile(new CBFSConnectCloseFileEventArgs { FileName = driverPath, FileContext = context }).ResultCode);
        }

        public void Write(string driverPath, IntPtr context, byte[] bytes)
        {
            var e = Drive.Connect.RaiseWriteFile(new CBFSConnectWriteFileEventArgs { FileName = driverPath, FileContext = context,
                Buffer = bytes, BytesToWrite = bytes.Length });
            Assert.Equal(new[] { 0, bytes.Length }, new[] { e.ResultCode, e.BytesWritten });
        }

        /// <returns>the file's bytes, read in chunks of 4 KiB</returns>
        public byte[] Read(string driverPath, IntPtr context)
        {
            var content = new MemoryStream();
            while (true)
            {
                var e = Drive.Connect.RaiseReadFile(new CBFSConnectReadFileEventArgs { FileName = driverPath, FileContext = context,
                    Position = content.Length, Buffer = new byte[4096], BytesToRead = 4096 });
                Assert.Equal(0, e.ResultCode);
                if (e.BytesRead == 0)
                {
                    return content.ToArray();
                }
                content.Write(e.Buffer, 0, e.BytesRead);
            }
        }

        /// <summary>Renames or moves the file through a handle opened for it, as Explorer does.</summary>
        public int Rename(string driverPath, string newDriverPath)
        {
            IntPtr context = Open(driverPath, DELETE);
            int result = Drive.Connect.RaiseRenameOrMoveFile(new CBFSConnectRenameOrMoveFileEventArgs { FileName = driverPath,
                NewFileName = newDriverPath, FileContext = context }).ResultCode;
            Close(newDriverPath, context);
            return result;
        }

        public void Delete(string driverPath)
        {
            IntPtr context = Open(driverPath, DELETE);
            var check = Drive.Connect.RaiseCanFileBeDeleted(new CBFSConnectCanFileBeDeletedEventArgs { FileName = driverPath, FileContext = context });
            Assert.True(check.ResultCode == 0 && check.CanBeDeleted);
            Assert.Equal(0, Drive.Connect.RaiseDeleteFile(new CBFSConnectDeleteFileEventArgs { FileName = driverPath, FileContext = context }).ResultCode);
            Close(driverPath, context);
        }

        /// <returns>the actions of the entries in the journal, then runs the journal reader until it has processed them</returns>
        public Actions[] Synchronize()
        {
            Actions[] actions = Journal.GetAllEntries().Select(e => e.Action).ToArray();
            // The reader holds back for a few seconds entries that may be part of an application's save; its timer comes again.
            for (DateTime end = DateTime.UtcNow.AddSeconds(15); !Journal.IsEmpty() && DateTime.UtcNow < end; System.Threading.Thread.Sleep(200))
            {
                JournalReader.ReadAll();
            }
            Assert.True(Journal.IsEmpty());
            return actions;
        }

        public bool IsReferenced(string driverPath) =>
            !References.ExecuteUnlessIsReferenced(PathConverter.ToFileId(Relative(driverPath)).Value, () => { });

        public void Dispose()
        {
            Drive.Dispose();
            JournalReader.Dispose();
            databaseProvider.Dispose();
            Functions.RunSafely(() => Directory.Delete(folder, true));
        }

        /// <summary>The organization "acme" is in us-west-2, as in <see cref="StoreFixture"/>.</summary>
        private class Discovery : IDiscoveryClient
        {
            public OrganizationInfo GetOrganizationInfo(string organizationName) => new OrganizationInfo(organizationName, RegionEndpoint.USWest2);

            public RegistrationInfo GetRegistrationInfo(string registrationCode) => throw new NotSupportedException();
        }
    }
}
