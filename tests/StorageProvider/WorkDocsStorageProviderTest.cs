using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.WorkDocs;
using PelriLioClient = RenvaLia.StorageProvider.WorkDocs.PelriLioClient;
using Amazon.WorkDocs.Model;
using IxbeRex;
using IxbeRex.Cache.Exceptions;
using IxbeRex.Exceptions;
using IxbeRex.Metrics;
using IxbeRex.Settings;
using IxbeRex.SystemProperties;
using IxbeRex.User;
using IxbeRex.Util;
using RenvaLia;
using RenvaLia.Cache.Model;
using RenvaLia.Discovery;
using RenvaLia.FeatureManager;
using RenvaLia.FeatureManager.FeatureFetcher;
using RenvaLia.Search;
using RenvaLia.Settings;
using RenvaLia.StorageProvider;
using RenvaLia.StorageProvider.WorkDocs;
using RenvaLia.StorageProvider.WorkDocs.Auth;
using RenvaLia.Util;
using RenvaLia.Util.Net;
using RenvaLia.Validator;
using Xunit;
using ResourceType = RenvaLia.Cache.Model.ResourceType;

namespace WorkDrive.Tests.StorageProvider
{
    /// <summary>
    /// The storage jobs through <see cref="WorkDocsStorageProviderFactory"/>, as WorkDriveFramework.Initialize
    /// calls it, against the WorkDocs replacement and the sign-in stand-in of stubs/Amazon.
    /// </summary>
    [Collection(StoreFixture.COLLECTION)]
    public class WorkDocsStorageProviderTest
    {
        private readonly StoreFixture store;

        public WorkDocsStorageProviderTest(StoreFixture store)
        {
            this.store = store;
        }

        [Fact]
        public void SignInBindsTheProviderToTheUserAndASecondCreateReusesThePersistedSecrets()
        {
            string settings = store.NewSettingsFile();
            IStorageProvider provider = store.SignIn("alice", settings, out UserInfo userInfo);

            Assert.Equal(userInfo.Id, provider.GetUserId().Value);
            UserProfile profile = provider.GetUserProfile();
            Assert.Equal(userInfo.Id, profile.Id);
            Assert.Equal(profile.RootFolderId, ((WorkDocsStorageProvider)provider).MY_DOCUMENTS_FOLDER.Id);
            Assert.Equal(RegionEndpoint.USWest2, userInfo.Region);

            IStorageProvider again = store.SignIn(null, settings, out UserInfo secondUserInfo);
            Assert.Equal(userInfo.Id, secondUserInfo.Id);
            Assert.Equal(profile.RootFolderId, again.GetUserProfile().RootFolderId);
        }

        [Fact]
        public void WithoutPersistedSecretsOrASignInCreateIsRefused()
        {
            Assert.Throws<RenvaLia.StorageProvider.WorkDocs.Exceptions.InvalidCredentialsException>(
                () => store.SignIn(null, store.NewSettingsFile(), out _));
        }

        [Fact]
        public void TheSignInHandsOnACancelWaitsForTheNetworkAndAsksForTheSiteAgainWhenTheUserChangesIt()
        {
            var cancel = new SignInWindow(org => throw new LoginCanceledException("Login canceled", null));
            AggregateException canceled = Assert.Throws<AggregateException>(() => store.SignIn(null, store.NewSettingsFile(),
                new StaticAvailabilityTracker(), new Sites("acme"), new List<IRefreshTokenProvider> { cancel }, out _));
            Assert.IsType<LoginCanceledException>(canceled.Flatten().InnerExceptions.Single());
            canceled = Assert.Throws<AggregateException>(() => store.SignIn(null, store.NewSettingsFile(),
                new StaticAvailabilityTracker(), new Sites(new string[] { null }), new List<IRefreshTokenProvider> { cancel }, out _));
            Assert.IsType<LoginCanceledException>(canceled.Flatten().InnerExceptions.Single());

            // The client's login window (WPF) answers nothing while the network is down; a site lookup fails without one
            var offline = new StaticAvailabilityTracker(UnavailableReason.NO_NETWORK_CONNECTION);
            var loginWindow = new SignInWindow(org => Optional.Empty<RefreshWithAuthCodeResponse>());
            Assert.Throws<NoNetworkAvailableException>(() => store.SignIn(null, store.NewSettingsFile(), offline, new Sites("acme"),
                new List<IRefreshTokenProvider> { loginWindow }, out _));
            Assert.Throws<NoNetworkAvailableException>(() => store.SignIn(null, store.NewSettingsFile(), new StaticAvailabilityTracker(),
                new Sites(), new List<IRefreshTokenProvider> { cancel }, out _));

            // "Change site" answers empty: the site is asked again, and the user signs in to the one chosen there
            var sites = new Sites("acme", "globex");
            var changeSite = new SignInWindow(org => org.OrganizationName == "acme" ? Optional.Empty<RefreshWithAuthCodeResponse>()
                : Optional.Of(new WorkDocsApiClient(PelriLioClient.GetServiceUrl(org.Region), "Tests").RefreshWithAuthCode("dave")));
            store.SignIn(null, store.NewSettingsFile(), new StaticAvailabilityTracker(), sites,
                new List<IRefreshTokenProvider> { changeSite }, out UserInfo userInfo);
            Assert.Equal("globex", userInfo.OrganizationName.Value);
            Assert.Equal(2, sites.Asked);
        }

        [Fact]
        public void DocumentsUploadedIntoAFolderAreListedAndDownloadedByteForByte()
        {
            IStorageProvider provider = store.SignIn("bob", store.NewSettingsFile(), out _);
            string myDocuments = provider.GetUserProfile().RootFolderId;
            LocalFolderMetadata folder = provider.CreateFolder(myDocuments, "Reports");

            byte[] small = store.RandomBytes(4096);
            long criteria = new RenvaLia.S3Util.S3Helper(null, RegionEndpoint.USWest2).MultipartUploadCriteriaBytes;
            byte[] large = store.RandomBytes((int)criteria + 1024 * 1024);
            FileMetadata smallDocument = Upload(provider, folder.Id, "small.txt", small);
            FileMetadata largeDocument = Upload(provider, folder.Id, "large.bin", large);

            provider.ListFolder(folder.Id, out List<LocalFolderMetadata> folders, out List<FileMetadata> documents);
            Assert.Empty(folders);
            Assert.Equal(new[] { "large.bin", "small.txt" }, documents.Select(d => d.Name).OrderBy(n => n));
            Assert.Equal(small.Length, documents.Single(d => d.Id == smallDocument.Id).Size);
            Assert.Equal(smallDocument.Signature, documents.Single(d => d.Id == smallDocument.Id).Signature);

            Assert.Equal(small, Download(provider, smallDocument.Id));
            Assert.Equal(large, Download(provider, largeDocument.Id));

            provider.ListFolder(myDocuments, out folders, out documents);
            Assert.Equal("Reports", folders.Single().Name);
            Assert.Equal(folder, provider.CreateFolder(myDocuments, "reports"), new SameId());
        }

        [Fact]
        public void DocumentsAreRenamedMovedLockedFavoredFoundTaggedAndDeleted()
        {
            IStorageProvider provider = store.SignIn("carol", store.NewSettingsFile(), out _);
            string myDocuments = provider.GetUserProfile().RootFolderId;
            LocalFolderMetadata drafts = provider.CreateFolder(myDocuments, "Drafts");
            LocalFolderMetadata final = provider.CreateFolder(myDocuments, "Final");
            FileMetadata document = Upload(provider, drafts.Id, "plan.txt", store.RandomBytes(100));

            provider.MoveDocument(document.Id, final.Id, "plan-v2.txt");
            FileMetadata moved = provider.FetchDocumentMetadata(document.Id);
            Assert.Equal("plan-v2.txt", moved.Name);
            Assert.Equal(final.Id, moved.ParentFolderId);

            ResourceLock resourceLock = provider.Lock(document.Id);
            Assert.Equal(provider.GetUserId().Value, provider.FetchDocumentMetadata(document.Id).LockData.Value.OwnerUserId);
            Assert.Equal(resourceLock.LockId, provider.FetchDocumentMetadata(document.Id).LockData.Value.LockId);
            provider.Unlock(document.Id);
            Assert.False(provider.FetchDocumentMetadata(document.Id).LockData.HasValue);

            FavoriteResource favorite = provider.CreateFavorite(final.Id, ResourceType.FOLDER);
            string finalPath = Constants.MY_DOCUMENTS_PATH + Constants.ROOT_RELATIVE_PATH + "Final";
            Assert.Equal(finalPath, favorite.Path);
            Assert.Equal(final.Id, provider.ListFavorites().Single().Id);
            provider.DeleteFavorite(final.Id, ResourceType.FOLDER);
            Assert.Empty(provider.ListFavorites());

            SearchFileMetadata found = ((WorkDocsStorageProvider)provider).SearchFile("PLAN", LocationFilter.MY_FILES).Single();
            Assert.Equal(finalPath + Constants.ROOT_RELATIVE_PATH + "plan-v2.txt", found.Path);

            provider.DeleteDocument(document.Id, false);
            Assert.Throws<EntityNotExistsException>(() => provider.FetchDocumentMetadata(document.Id));
            provider.DeleteFolder(drafts.Id, true);
            Assert.Throws<RenvaLia.StorageProvider.WorkDocs.Exceptions.ResourceRecycledException>(
                () => provider.FetchFolderMetadata(drafts.Id));
            Assert.Throws<EntityNotExistsException>(() => provider.FetchFolderMetadata("unknown"));
        }

        [Fact]
        public void AnotherUsersLockRefusesTheLockAndTheUploadAndTheOwnerHasNoRights()
        {
            IStorageProvider owner = store.SignIn("dave", store.NewSettingsFile(), out _);
            FileMetadata document = Upload(owner, owner.GetUserProfile().RootFolderId, "shared.txt", store.RandomBytes(10));
            ResourceLock ownerLock = owner.Lock(document.Id);
            IStorageProvider other = store.SignIn("erin", store.NewSettingsFile(), out _);

            Assert.Throws<ResourceAlreadyCheckedOutException>(() => other.Lock(document.Id));
            ResourceMetadata version = Version(document, "changed");
            using (FileStream content = store.TempFile(store.RandomBytes(20)))
            {
                WillNotBeUploadedException refused = Assert.Throws<WillNotBeUploadedException>(() =>
                    other.UploadDocument(version, document.ParentFolderId, "shared.txt", content, content.Name,
                        Optional.Of(ownerLock)));
                Assert.Equal(WillNotBeUploadedErrorCode.OWNER_MISMATCH, refused.ErrorCode);
                refused = Assert.Throws<WillNotBeUploadedException>(() =>
                    other.UploadDocument(version, document.ParentFolderId, "shared.txt", content, content.Name,
                        Optional.Empty<ResourceLock>()));
                Assert.Equal(WillNotBeUploadedErrorCode.RESOURCE_ALREADY_CHECKED_OUT, refused.ErrorCode);
            }
            Assert.False(((WorkDocsStorageProvider)other).GetResourcePermissions(document.Id).IsMutable());
            Assert.True(((WorkDocsStorageProvider)owner).GetResourcePermissions(document.Id).IsMutable());
        }

        [Fact]
        public void AVersionBasedOnAnOlderOneIsRefusedUnlessAPstIsUnlockedAndUploadedAgain()
        {
            StaticFeatureFetcher features = new StaticFeatureFetcher(new Dictionary<FeatureName, bool>
            {
                { FeatureName.UnlockFileWhenUploadFailWithSignatureMismatch, true }
            });
            FeatureManager featureManager = new FeatureManager(TimeSpan.FromHours(1), store.Metrics, features);
            featureManager.Initialize();
            IStorageProvider provider = store.SignIn("frank", store.NewSettingsFile(), out _);
            provider.FeatureManager = featureManager;
            string myDocuments = provider.GetUserProfile().RootFolderId;

            foreach (string name in new[] { "mail.pst", "notes.txt" })
            {
                FileMetadata document = Upload(provider, myDocuments, name, store.RandomBytes(10));
                provider.Lock(document.Id);
                using (FileStream content = store.TempFile(store.RandomBytes(30)))
                {
                    ResourceMetadata outdated = Version(document, "an older signature");
                    if (name.EndsWith(".pst"))
                    {
                        FileMetadata uploaded = provider.UploadDocument(outdated, myDocuments, name, content, content.Name,
                            provider.FetchDocumentMetadata(document.Id).LockData);
                        Assert.Equal(30, provider.FetchDocumentMetadata(document.Id).Size);
                        Assert.Equal(uploaded.Signature, provider.FetchDocumentMetadata(document.Id).Signature);
                        Assert.False(provider.FetchDocumentMetadata(document.Id).LockData.HasValue);
                    }
                    else
                    {
                        WillNotBeUploadedException refused = Assert.Throws<WillNotBeUploadedException>(() =>
                            provider.UploadDocument(outdated, myDocuments, name, content, content.Name,
                                provider.FetchDocumentMetadata(document.Id).LockData));
                        Assert.Equal(WillNotBeUploadedErrorCode.SIGNATURE_MISMATCH, refused.ErrorCode);
                        Assert.Equal(10, provider.FetchDocumentMetadata(document.Id).Size);
                    }
                }
            }
        }

        [Fact]
        public void ARefusedAccessTokenIsRefreshedSoThatTheNextCallSucceeds()
        {
            IStorageProvider provider = store.SignIn("grace", store.NewSettingsFile(), out _);
            string token = new CryptoUserSettings().FetchAuthSecrets().AccessToken;
            new WorkDocsApiClient(PelriLioClient.GetServiceUrl(RegionEndpoint.USWest2), "Tests").RevokeAccessToken(token);

            Assert.IsAssignableFrom<RetryableException>(Assert.ThrowsAny<Exception>(() => provider.GetUserProfile()));
            Assert.NotNull(provider.GetUserProfile().RootFolderId);
            Assert.NotEqual(token, new CryptoUserSettings().FetchAuthSecrets().AccessToken);
        }

        [Fact]
        public void NamesWithReservedOrInvisibleCharactersAreRefusedWhenTheFeaturesAreOn()
        {
            string settings = store.NewSettingsFile();
            store.SignIn("heidi", settings, out _);
            Func<Optional<IFeatureManager>, IResourceNameValidator> validatorFactory = store.LastValidatorFactory;
            StaticFeatureFetcher features = new StaticFeatureFetcher(new Dictionary<FeatureName, bool>
            {
                { FeatureName.PerformResourceNameValidation, true }, { FeatureName.PerformAllowedCharsValidation, true }
            });
            FeatureManager featureManager = new FeatureManager(TimeSpan.FromHours(1), store.Metrics, features);
            featureManager.Initialize();
            IResourceNameValidator validator = validatorFactory(Optional.Of<IFeatureManager>(featureManager));
            MetricsReport report = store.Metrics.CreateReport("Validate");

            validator.ValidateResourceName(Path.Combine("My Documents", "plan (1).txt"), report);
            Assert.Throws<InvalidResourceNameException>(() => validator.ValidateResourceName("a:b.txt", report));
            Assert.Throws<InvalidResourceNameException>(() => validator.ValidateResourceName("evil\u202Etxt.exe", report));
            validatorFactory(Optional.Empty<IFeatureManager>()).ValidateResourceName("a:b.txt", report);
        }

        private FileMetadata Upload(IStorageProvider provider, string folderId, string name, byte[] bytes)
        {
            ResourceMetadata metadata = new ResourceMetadata.Builder(DefaultTimeProvider.INSTANCE)
                .SetType(ResourceType.FILE).SetState(ResourceState.PRESENT).SetSize(bytes.Length)
                .SetCreatedDate(DateTime.Now).SetLastUpdatedDate(DateTime.Now).Build();
            using (FileStream content = store.TempFile(bytes))
            {
                return provider.CreateDocument(metadata, folderId, name, content, content.Name);
            }
        }

        private static ResourceMetadata Version(FileMetadata document, string cachedSignature)
        {
            return new ResourceMetadata.Builder(DefaultTimeProvider.INSTANCE).SetId(document.Id)
                .SetType(ResourceType.FILE).SetState(ResourceState.PRESENT).SetCachedSignature(cachedSignature)
                .SetCreatedDate(DateTime.Now).SetLastUpdatedDate(DateTime.Now).Build();
        }

        private static byte[] Download(IStorageProvider provider, string documentId)
        {
            using (Stream content = provider.DownloadDocument(documentId))
            using (MemoryStream copy = new MemoryStream())
            {
                content.CopyTo(copy);
                return copy.ToArray();
            }
        }

        /// <summary>A login window: answers the sign-in for the organization it is shown for.</summary>
        private class SignInWindow : IRefreshTokenProvider
        {
            private readonly Func<OrganizationInfo, Optional<RefreshWithAuthCodeResponse>> answer;

            public SignInWindow(Func<OrganizationInfo, Optional<RefreshWithAuthCodeResponse>> answer)
            {
                this.answer = answer;
            }

            public Optional<RefreshWithAuthCodeResponse> AcquireRefreshToken(OrganizationInfo info) => answer(info);

            public void Dismiss()
            {
            }
        }

        /// <summary>The site window: the user chooses the sites given in turn; with none left, the lookup finds no network.</summary>
        private class Sites : IOrganizationInfoProvider
        {
            private readonly Queue<string> names;
            public int Asked;

            public Sites(params string[] names)
            {
                this.names = new Queue<string>(names);
            }

            public Task<OrganizationInfo> GetOrganizationInfoAsync()
            {
                Asked++;
                if (names.Count == 0)
                {
                    return Task.FromException<OrganizationInfo>(new WebException("offline", WebExceptionStatus.NameResolutionFailure));
                }
                string name = names.Dequeue();
                // No name: the user closed the organization window, which cancels its task
                return name == null ? Task.FromCanceled<OrganizationInfo>(new CancellationToken(true))
                    : Task.FromResult(new StoreFixture.Directory().GetOrganizationInfo(name));
            }

            public Task<RenvaLia.S3.Auth.S3CredentialInfo> GetS3InfoAsync() => throw new NotSupportedException();
        }

        private class SameId : IEqualityComparer<LocalFolderMetadata>
        {
            public bool Equals(LocalFolderMetadata x, LocalFolderMetadata y) => x.Id == y.Id;
            public int GetHashCode(LocalFolderMetadata obj) => obj.Id.GetHashCode();
        }
    }
}
