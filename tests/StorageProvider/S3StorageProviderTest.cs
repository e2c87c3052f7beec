using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenvaLia;
using RenvaLia.Cache.Model;
using RenvaLia.StorageProvider;
using RenvaLia.StorageProvider.S3;
using RenvaLia.StorageProvider.WorkDocs.Auth;
using IxbeRex.Util;
using Xunit;

namespace WorkDrive.Tests.StorageProvider
{
    [Collection(StoreFixture.COLLECTION)]
    public class S3StorageProviderTest
    {
        private readonly StoreFixture store;

        public S3StorageProviderTest(StoreFixture store)
        {
            this.store = store;
        }

        [Fact]
        public void DocumentsUploadedToTheBucketAreListedAndDownloaded()
        {
            Options options = new Options
            {
                S3AccessKey = "key", S3SecretKey = "secret", S3BucketName = "drive-bucket", S3Region = "us-west-2"
            };
            IStorageProvider provider = new S3StorageProviderFactory().Create(null, options, null,
                Optional.Empty<IOrganizationInfoProvider>(), new List<IAuthCodeProvider>(), new List<IRefreshTokenProvider>(),
                AuthMethod.LoginV2, out _, out _, out _, out _, out _);

            LocalFolderMetadata folder = provider.CreateFolder(provider.GetRootFolderMetadata().Id, "Photos");
            byte[] bytes = store.RandomBytes(5000);
            FileMetadata document;
            using (FileStream content = store.TempFile(bytes))
            {
                ResourceMetadata metadata = new ResourceMetadata.Builder(DefaultTimeProvider.INSTANCE)
                    .SetType(ResourceType.FILE).SetSize(bytes.Length).Build();
                document = provider.CreateDocument(metadata, folder.Id, "cat.jpg", content, content.Name);
            }

            provider.ListFolder(provider.GetRootFolderMetadata().Id, out List<LocalFolderMetadata> folders, out _);
            Assert.Equal("Photos", folders.Single().Name);
            provider.ListFolder(folder.Id, out _, out List<FileMetadata> documents);
            Assert.Equal(document.Id, documents.Single().Id);
            Assert.Equal(bytes.Length, documents.Single().Size);
            using (Stream content = provider.DownloadDocument(document.Id))
            using (MemoryStream copy = new MemoryStream())
            {
                content.CopyTo(copy);
                Assert.Equal(bytes, copy.ToArray());
            }
        }
    }
}
