using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using IxbeRex.Util;
using log4net;
using RenvaLia.Cache.Model;
using RenvaLia.FeatureManager;
using RenvaLia.Search;
using RenvaLia.StorageProvider.Exceptions;

namespace RenvaLia.StorageProvider.S3
{
    /// <summary>
    /// The drive kept in an S3 bucket. Ids are object keys: the root folder is the bucket itself (id ""), a folder is
    /// a key prefix ending in "/" (marked by an empty object of that key), a document is an object. S3 has no locks,
    /// favorites, custom metadata or recycle bin. A missing object is reported as <see cref="ResourceNotFoundException"/>.
    /// </summary>
    public class S3StorageProvider : IStorageProvider
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(S3StorageProvider));
        private const string DELIMITER = "/";
        private const int MAX_PAGE_SIZE = 1000;

        private readonly string bucketName;
        private readonly AmazonS3Client client;

        public S3StorageProvider(string bucketName, string accessKey, string secretKey, RegionEndpoint region)
        {
            this.bucketName = bucketName;
            client = new AmazonS3Client(new BasicBELLATIACredentials(accessKey, secretKey), region);
        }

        public IFeatureManager FeatureManager { get; set; }

        public Optional<ISearchProvider> SearchProvider => Optional.Empty<ISearchProvider>();

        public Optional<string> GetUserId() => Optional.Empty<string>();

        public UserProfile GetUserProfile() => new UserProfile("ME", "", bucketName);

        public LocalFolderMetadata GetRootFolderMetadata() =>
            new LocalFolderMetadata("", bucketName, Optional.Empty<string>(), DateTime.Now, DateTime.Now, 0);

        public LocalFolderMetadata FetchFolderMetadata(string folderId)
        {
            if (folderId == "")
            {
                return GetRootFolderMetadata();
            }
            // The marker sorts first; a folder may lack it and exist only as the prefix of other keys.
            S3Object first = ListObjects(folderId, 1).FirstOrDefault() ?? throw new ResourceNotFoundException();
            return Folder(folderId, first.Key == folderId ? first.LastModified : DateTime.Now);
        }

        public FileMetadata FetchDocumentMetadata(string documentId)
        {
            GetObjectMetadataResponse response = Call(documentId, () => Head(documentId));
            return Document(documentId, response.LastModified, response.LastModified, response.ContentLength, response.ETag);
        }

        public void ListFolder(string folderId, out List<LocalFolderMetadata> folders, out List<FileMetadata> documents)
        {
            folders = new List<LocalFolderMetadata>();
            documents = new List<FileMetadata>();
            string token = null;
            do
            {
                token = ListFolderPage(folderId, MAX_PAGE_SIZE, token, out var pageFolders, out var pageDocuments);
                folders.AddRange(pageFolders);
                documents.AddRange(pageDocuments);
            } while (token != null);
        }

        public string ListFolderPage(string folderId, int pageSize, string nextPageToken,
            out List<LocalFolderMetadata> folders, out List<FileMetadata> documents)
        {
            ListObjectsV2Response response = client.ListObjectsV2(new ListObjectsV2Request
            {
                BucketName = bucketName, Prefix = folderId, Delimiter = DELIMITER,
                MaxKeys = Math.Min(Math.Max(pageSize, 1), MAX_PAGE_SIZE), ContinuationToken = nextPageToken
            });
            // S3 keeps no folder dates; the listing has none for the folders.
            folders = response.CommonPrefixes.Select(prefix => Folder(prefix, DateTime.Now)).ToList();
            documents = response.S3Objects.Where(item => item.Key != folderId)
                .Select(item => Document(item.Key, item.LastModified, item.LastModified, item.Size, item.ETag)).ToList();
            return response.IsTruncated ? response.NextContinuationToken : null;
        }

        public LocalFolderMetadata CreateFolder(string parentFolderId, string folderName)
        {
            string folderId = parentFolderId + folderName + DELIMITER;
            client.PutObject(new PutObjectRequest { BucketName = bucketName, Key = folderId, ContentBody = "" });
            LOG.DebugFormat("Created folder {0}", folderId);
            return FetchFolderMetadata(folderId);
        }

        public FileMetadata CreateDocument(ResourceMetadata metadata, string parentFolderId, string documentName,
            FileStream inputStream, string fileFullPath) =>
            Put(parentFolderId + documentName, inputStream, fileFullPath, Optional.Empty<DateTime>());

        public FileMetadata UploadDocument(ResourceMetadata metadata, string parentFolderId, string documentName,
            FileStream inputStream, string fileFullPath, Optional<ResourceLock> lockData) =>
            Put(metadata.Id, inputStream, fileFullPath, Optional.Of(metadata.CreatedDate));

        public Stream DownloadDocument(string documentId) =>
            Call(documentId, () => client.GetObject(new GetObjectRequest { BucketName = bucketName, Key = documentId })).ResponseStream;

        public void MoveDocument(string documentId, string newParentFolderId, string newName) =>
            Move(documentId, newParentFolderId + newName);

        public void MoveFolder(string folderId, string newParentFolderId, string newName)
        {
            string newFolderId = newParentFolderId + newName + DELIMITER;
            if (newFolderId == folderId)
            {
                return;
            }
            if (folderId == "" || newFolderId.StartsWith(folderId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Cannot move folder '" + folderId + "' to '" + newFolderId + "'");
            }
            List<S3Object> items = ListObjects(folderId, int.MaxValue);
            if (items.Count == 0)
            {
                throw new ResourceNotFoundException();
            }
            items.ForEach(item => Move(item.Key, newFolderId + item.Key.Substring(folderId.Length)));
        }

        public void DeleteDocument(string documentId, bool recycle) =>
            client.DeleteObject(new DeleteObjectRequest { BucketName = bucketName, Key = documentId });

        public void DeleteFolder(string folderId, bool recycle)
        {
            if (folderId == "")
            {
                throw new InvalidOperationException("Cannot delete the root folder");
            }
            ListObjects(folderId, int.MaxValue).ForEach(item => DeleteDocument(item.Key, recycle));
        }

        public ResourceLock Lock(string documentId) => throw new NotSupportedException("S3 has no document locks");

        public void Unlock(string documentId) => throw new NotSupportedException("S3 has no document locks");

        public List<FavoriteResource> ListFavorites() => new List<FavoriteResource>();

        public FavoriteResource CreateFavorite(string resourceId, ResourceType type) => throw new NotSupportedException("S3 has no favorites");

        public void DeleteFavorite(string resourceId, ResourceType type) => throw new NotSupportedException("S3 has no favorites");

        public void CreateCustomMetadata(string resourceId, Dictionary<string, string> metadata) =>
            throw new NotSupportedException("S3 has no custom metadata");

        private FileMetadata Put(string key, FileStream inputStream, string fileFullPath, Optional<DateTime> created)
        {
            var request = new PutObjectRequest { BucketName = bucketName, Key = key };
            if (inputStream == null)
            {
                request.FilePath = fileFullPath;
            }
            else
            {
                inputStream.Position = 0;
                request.InputStream = inputStream;
            }
            string eTag = client.PutObject(request).ETag;
            GetObjectMetadataResponse stored = Head(key);
            LOG.DebugFormat("Uploaded {0} ({1} bytes, ETag {2})", key, stored.ContentLength, eTag);
            return Document(key, created.ValueOrDefault(stored.LastModified), stored.LastModified, stored.ContentLength, eTag);
        }

        private void Move(string key, string newKey)
        {
            if (key == newKey)
            {
                return;
            }
            Call(key, () => client.CopyObject(new CopyObjectRequest
            {
                SourceBucket = bucketName, SourceKey = key, DestinationBucket = bucketName, DestinationKey = newKey
            }));
            client.DeleteObject(new DeleteObjectRequest { BucketName = bucketName, Key = key });
            LOG.DebugFormat("Moved {0} to {1}", key, newKey);
        }

        private GetObjectMetadataResponse Head(string key) =>
            client.GetObjectMetadata(new GetObjectMetadataRequest { BucketName = bucketName, Key = key });

        /// <returns>up to <paramref name="limit"/> objects whose keys start with the prefix, its own marker included</returns>
        private List<S3Object> ListObjects(string prefix, int limit)
        {
            var items = new List<S3Object>();
            var request = new ListObjectsV2Request { BucketName = bucketName, Prefix = prefix, MaxKeys = Math.Min(limit, MAX_PAGE_SIZE) };
            ListObjectsV2Response response;
            do
            {
                response = client.ListObjectsV2(request);
                items.AddRange(response.S3Objects);
                request.ContinuationToken = response.NextContinuationToken;
            } while (response.IsTruncated && items.Count < limit);
            return items;
        }

        private static T Call<T>(string key, Func<T> call)
        {
            try
            {
                return call();
            }
            catch (AmazonS3Exception e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                LOG.DebugFormat("{0} not found: {1}", key, e.Message);
                throw new ResourceNotFoundException();
            }
        }

        private static LocalFolderMetadata Folder(string folderId, DateTime modified) =>
            new LocalFolderMetadata(folderId, Name(folderId), Optional.Empty<string>(), modified, modified, 0);

        private static FileMetadata Document(string key, DateTime created, DateTime modified, long size, string eTag) =>
            new FileMetadata(key, Name(key), created, modified, ParentId(key), size, eTag.Trim('"'), Optional.Empty<ResourceLock>());

        private static string Name(string id) => id.TrimEnd('/').Substring(id.TrimEnd('/').LastIndexOf('/') + 1);

        private static string ParentId(string id) => id.TrimEnd('/').Substring(0, id.TrimEnd('/').LastIndexOf('/') + 1);
    }
}
