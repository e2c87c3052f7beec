using System;
using System.IO;
using IxbeRex.Util;
using RenvaLia.Cache.Model;
using RenvaLia.Data;
using RenvaLia.Data.Models;
using WorkDrive.Tests.Sync;
using Xunit;

namespace WorkDrive.Tests.Data
{
    public class MetadataDatabaseTest : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "metadata-test-" + Guid.NewGuid());

        public MetadataDatabaseTest()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static WriteThroughCache<ResourceMetadata, string, ResourceMetadataDb> Cache(DatabaseContext db, IDatabaseProvider provider)
        {
            return new WriteThroughCache<ResourceMetadata, string, ResourceMetadataDb>(10, ResourceMetadataConverter.Instance,
                provider.DatabasePath, db.ResourceMetadata, () => db.SaveChanges());
        }

        [Fact]
        public void NewDatabaseGetsTheSchemaAndKeepsWhatTheCacheWrote()
        {
            string path = Path.Combine(folder, "WorkDrive.sqlite");
            var features = JournalTest.Features();
            var metadata = new ResourceMetadata.Builder(DefaultTimeProvider.INSTANCE)
                .SetId("doc-1").SetType(ResourceType.FILE).SetState(ResourceState.PRESENT).SetSize(42).SetCachedSignature("v1").Build();

            using (var provider = DatabaseProviderFactory.CreateMetadataDbProvider(path, features, TimeSpan.FromMinutes(1), 2))
            using (var db = provider.GetConnection())
            {
                Cache(db, provider).Upsert(JournalTest.Doc("a.txt"), metadata);
            }

            using (var provider = DatabaseProviderFactory.CreateMetadataDbProvider(path, features, TimeSpan.FromMinutes(1), 2))
            using (var db = provider.GetConnection())
            {
                var cache = Cache(db, provider);
                ResourceMetadataDb stored = cache.Find(JournalTest.Doc("a.txt"));
                Assert.Equal("doc-1", stored.Id);
                Assert.Equal(42, stored.Size);
                Assert.Equal("v1", stored.CachedSignature);
                Assert.Equal(IxbeRex.Constants.MY_DOCUMENTS_PATH, stored.ParentPath);
                Assert.Null(cache.Find(JournalTest.Doc("b.txt")));
            }
        }
    }
}
