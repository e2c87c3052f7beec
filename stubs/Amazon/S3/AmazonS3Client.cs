// Replacement of the Amazon SDK's S3 client (the SDK is not used; see README, stubs/): it keeps objects in the local store folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Amazon.Runtime;
using Amazon.S3.Model;

namespace Amazon.S3
{
    /// <summary>
    /// An S3 client whose buckets are folders of the stub store: the object "a/b" of bucket "x" is the file
    /// s3/x/a/b (<see cref="StubStore.S3ObjectPath"/>), the folder marker "a/" is the file s3/x/a/.$folder$.
    /// The ETag of an object made by a multipart upload is kept in s3-etags/x/a/b.etag beside the MD5 of the content
    /// it belongs to; any other ETag is the MD5 of the file. Parts in progress are kept in s3-uploads/&lt;uploadId&gt;/.
    /// A missing bucket reads as an empty one. Keys must map to plain relative paths (no empty, "." or ".." segment).
    /// </summary>
    public class AmazonS3Client : IDisposable
    {
        private const string FOLDER_MARKER = ".$folder$";
        private const string UPLOAD_INFO = "upload.info";
        private const int MAX_KEYS = 1000;
        private static readonly object STORE_LOCK = new object();

        private readonly BELLATIACredentials credentials;
        private readonly AmazonS3Config config;

        public AmazonS3Client(BELLATIACredentials credentials, RegionEndpoint region)
            : this(credentials, new AmazonS3Config { RegionEndpoint = region })
        {
        }

        public AmazonS3Client(BELLATIACredentials credentials, AmazonS3Config config)
        {
            this.credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public ListObjectsV2Response ListObjectsV2(ListObjectsV2Request request)
        {
            string bucket = CheckBucket(request.BucketName);
            string prefix = request.Prefix ?? "";
            string delimiter = string.IsNullOrEmpty(request.Delimiter) ? null : request.Delimiter;
            int maxKeys = request.MaxKeys > 0 ? Math.Min(request.MaxKeys, MAX_KEYS) : MAX_KEYS;
            string after = string.IsNullOrEmpty(request.ContinuationToken) ? null : DecodeToken(request.ContinuationToken);
            lock (STORE_LOCK)
            {
                var response = new ListObjectsV2Response();
                string last = null;
                foreach (string key in ListKeys(bucket, prefix))
                {
                    // Keys sharing a common prefix are adjacent in ordinal order, and so is their common prefix.
                    int end = delimiter == null ? -1 : key.IndexOf(delimiter, prefix.Length, StringComparison.Ordinal);
                    string entry = end < 0 ? key : key.Substring(0, end + delimiter.Length);
                    if (entry == last || (after != null && string.CompareOrdinal(entry, after) <= 0))
                    {
                        continue;
                    }
                    if (response.KeyCount == maxKeys)
                    {
                        response.IsTruncated = true;
                        response.NextContinuationToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(last));
                        break;
                    }
                    if (end < 0)
                    {
                        string file = ObjectFile(bucket, key);
                        var info = new FileInfo(file);
                        response.S3Objects.Add(new S3Object
                        {
                            BucketName = bucket, Key = key, Size = info.Length, LastModified = info.LastWriteTime,
                            ETag = ETagOf(file)
                        });
                    }
                    else
                    {
                        response.CommonPrefixes.Add(entry);
                    }
                    response.KeyCount++;
                    last = entry;
                }
                return response;
            }
        }

        public PutObjectResponse PutObject(PutObjectRequest request)
        {
            string bucket = CheckBucket(request.BucketName);
            string file = ObjectFile(bucket, CheckKey(request.Key));
            lock (STORE_LOCK)
            {
                string md5 = WriteFile(file, output =>
                {
                    if (request.InputStream != null)
                    {
                        CopyBytes(request.InputStream, output, 0);
                    }
                    else if (request.FilePath != null)
                    {
                        using (var input = File.OpenRead(request.FilePath))
                        {
                            CopyBytes(input, output, 0);
                        }
                    }
                    else if (request.ContentBody != null)
                    {
                        byte[] body = Encoding.UTF8.GetBytes(request.ContentBody);
                        output.Write(body, 0, body.Length);
                    }
                });
                DeleteFile(SidecarFile(file));
                return new PutObjectResponse { ETag = Quote(md5) };
            }
        }

        public GetObjectResponse GetObject(GetObjectRequest request)
        {
            string bucket = CheckBucket(request.BucketName);
            lock (STORE_LOCK)
            {
                string file = ExistingObjectFile(bucket, request.Key);
                var info = new FileInfo(file);
                return new GetObjectResponse
                {
                    BucketName = bucket, Key = request.Key, ContentLength = info.Length, LastModified = info.LastWriteTime,
                    ETag = ETagOf(file),
                    ResponseStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)
                };
            }
        }

        public GetObjectMetadataResponse GetObjectMetadata(GetObjectMetadataRequest request)
        {
            string bucket = CheckBucket(request.BucketName);
            lock (STORE_LOCK)
            {
                string file = ExistingObjectFile(bucket, request.Key);
                var info = new FileInfo(file);
                return new GetObjectMetadataResponse
                {
                    ContentLength = info.Length, LastModified = info.LastWriteTime, ETag = ETagOf(file)
                };
            }
        }

        public DeleteObjectResponse DeleteObject(DeleteObjectRequest request)
        {
            string bucket = CheckBucket(request.BucketName);
            string file = ObjectFile(bucket, CheckKey(request.Key));
            lock (STORE_LOCK)
            {
                DeleteFile(file);
                DeleteFile(SidecarFile(file));
                // Drop the folders the key needed, unless other keys still need them.
                string bucketFolder = BucketFolder(bucket);
                for (string folder = Path.GetDirectoryName(file);
                     folder.Length > bucketFolder.Length && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any();
                     folder = Path.GetDirectoryName(folder))
                {
                    Directory.Delete(folder);
                }
                return new DeleteObjectResponse();
            }
        }

        public CopyObjectResponse CopyObject(CopyObjectRequest request)
        {
            string sourceBucket = CheckBucket(request.SourceBucket);
            string destinationBucket = CheckBucket(request.DestinationBucket);
            string destination = ObjectFile(destinationBucket, CheckKey(request.DestinationKey));
            lock (STORE_LOCK)
            {
                string source = ExistingObjectFile(sourceBucket, request.SourceKey);
                string md5 = WriteFile(destination, output =>
                {
                    using (var input = File.OpenRead(source))
                    {
                        CopyBytes(input, output, 0);
                    }
                });
                DeleteFile(SidecarFile(destination));
                return new CopyObjectResponse { ETag = Quote(md5) };
            }
        }

        public InitiateMultipartUploadResponse InitiateMultipartUpload(InitiateMultipartUploadRequest request)
        {
            string bucket = CheckBucket(request.BucketName);
            ObjectFile(bucket, CheckKey(request.Key));
            string uploadId = Guid.NewGuid().ToString("N");
            lock (STORE_LOCK)
            {
                Directory.CreateDirectory(UploadFolder(uploadId));
                File.WriteAllText(Path.Combine(UploadFolder(uploadId), UPLOAD_INFO), bucket + "\n" + request.Key);
            }
            return new InitiateMultipartUploadResponse { UploadId = uploadId, BucketName = bucket, Key = request.Key };
        }

        public UploadPartResponse UploadPart(UploadPartRequest request)
        {
            if (request.PartNumber < 1 || request.PartNumber > 10000)
            {
                throw Error("Part number must be an integer between 1 and 10000", "InvalidArgument", HttpStatusCode.BadRequest);
            }
            lock (STORE_LOCK)
            {
                string folder = ExistingUploadFolder(request.BucketName, request.Key, request.UploadId);
                string md5 = WriteFile(PartFile(folder, request.PartNumber),
                    output => CopyBytes(request.InputStream, output, request.PartSize));
                return new UploadPartResponse { ETag = Quote(md5), PartNumber = request.PartNumber };
            }
        }

        public CompleteMultipartUploadResponse CompleteMultipartUpload(CompleteMultipartUploadRequest request)
        {
            string bucket = CheckBucket(request.BucketName);
            string file = ObjectFile(bucket, CheckKey(request.Key));
            lock (STORE_LOCK)
            {
                string folder = ExistingUploadFolder(bucket, request.Key, request.UploadId);
                List<PartETag> parts = (request.PartETags ?? new List<PartETag>()).OrderBy(part => part.PartNumber).ToList();
                if (parts.Count == 0)
                {
                    throw Error("The upload names no part", "MalformedXML", HttpStatusCode.BadRequest);
                }
                var partHashes = new List<byte>();
                foreach (PartETag part in parts)
                {
                    string partFile = PartFile(folder, part.PartNumber);
                    string md5 = File.Exists(partFile) ? HashFile(partFile) : null;
                    if (md5 == null || md5 != (part.ETag ?? "").Trim('"').ToLowerInvariant())
                    {
                        throw Error("Part " + part.PartNumber + " was not uploaded or its ETag does not match", "InvalidPart",
                            HttpStatusCode.BadRequest);
                    }
                    partHashes.AddRange(Enumerable.Range(0, 16).Select(i => Convert.ToByte(md5.Substring(2 * i, 2), 16)));
                }
                string contentMd5 = WriteFile(file, output =>
                {
                    foreach (PartETag part in parts)
                    {
                        using (var input = File.OpenRead(PartFile(folder, part.PartNumber)))
                        {
                            CopyBytes(input, output, 0);
                        }
                    }
                });
                string eTag = Quote(Md5Hex(partHashes.ToArray()) + "-" + parts.Count);
                Directory.CreateDirectory(Path.GetDirectoryName(SidecarFile(file)));
                File.WriteAllText(SidecarFile(file), contentMd5 + "\n" + eTag);
                Directory.Delete(folder, true);
                return new CompleteMultipartUploadResponse { ETag = eTag, Key = request.Key, BucketName = bucket };
            }
        }

        public AbortMultipartUploadResponse AbortMultipartUpload(AbortMultipartUploadRequest request)
        {
            lock (STORE_LOCK)
            {
                Directory.Delete(ExistingUploadFolder(request.BucketName, request.Key, request.UploadId), true);
                return new AbortMultipartUploadResponse();
            }
        }

        public void Dispose()
        {
        }

        private static string BucketFolder(string bucket)
        {
            return Path.Combine(StubStore.Root, "s3", bucket);
        }

        /// <returns>the file that holds the object or the folder marker the checked key names</returns>
        private static string ObjectFile(string bucket, string key)
        {
            return key.EndsWith("/")
                ? Path.Combine(StubStore.S3ObjectPath(bucket, key.Substring(0, key.Length - 1)), FOLDER_MARKER)
                : StubStore.S3ObjectPath(bucket, key);
        }

        private static string ExistingObjectFile(string bucket, string key)
        {
            string file = ObjectFile(bucket, CheckKey(key));
            if (!File.Exists(file))
            {
                throw Error("The specified key does not exist.", "NoSuchKey", HttpStatusCode.NotFound);
            }
            return file;
        }

        private static string SidecarFile(string objectFile)
        {
            return Path.Combine(StubStore.Root, "s3-etags")
                + objectFile.Substring(Path.Combine(StubStore.Root, "s3").Length) + ".etag";
        }

        private static string UploadFolder(string uploadId)
        {
            return Path.Combine(StubStore.Root, "s3-uploads", uploadId);
        }

        private static string PartFile(string uploadFolder, int partNumber)
        {
            return Path.Combine(uploadFolder, partNumber.ToString("D5"));
        }

        private static string ExistingUploadFolder(string bucket, string key, string uploadId)
        {
            bool wellFormed = uploadId != null && uploadId.Length == 32 && uploadId.All(Uri.IsHexDigit);
            string info = wellFormed ? Path.Combine(UploadFolder(uploadId), UPLOAD_INFO) : null;
            if (info == null || !File.Exists(info) || File.ReadAllText(info) != bucket + "\n" + key)
            {
                throw Error("The specified upload does not exist.", "NoSuchUpload", HttpStatusCode.NotFound);
            }
            return UploadFolder(uploadId);
        }

        /// <returns>the keys of the bucket that start with the prefix, in ordinal order</returns>
        private static List<string> ListKeys(string bucket, string prefix)
        {
            var keys = new List<string>();
            string bucketFolder = BucketFolder(bucket);
            int slash = prefix.LastIndexOf('/');
            string start = bucketFolder;
            if (slash > 0)
            {
                string folderKey = prefix.Substring(0, slash + 1);
                if (!IsStorable(folderKey))
                {
                    return keys;
                }
                start = StubStore.S3ObjectPath(bucket, folderKey.Substring(0, slash));
            }
            if (Directory.Exists(start))
            {
                foreach (string file in Directory.EnumerateFiles(start, "*", SearchOption.AllDirectories))
                {
                    string key = file.Substring(bucketFolder.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                    if (Path.GetFileName(file) == FOLDER_MARKER)
                    {
                        key = key.Substring(0, key.Length - FOLDER_MARKER.Length);
                    }
                    if (key.Length > 0 && key.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        keys.Add(key);
                    }
                }
            }
            keys.Sort(string.CompareOrdinal);
            return keys;
        }

        private static string CheckBucket(string bucket)
        {
            if (string.IsNullOrEmpty(bucket) || bucket.IndexOfAny(new[] { '/', '\\' }) >= 0 || bucket.Trim('.').Length == 0)
            {
                throw Error("The specified bucket is not valid.", "InvalidBucketName", HttpStatusCode.BadRequest);
            }
            return bucket;
        }

        private static string CheckKey(string key)
        {
            if (!IsStorable(key))
            {
                throw Error("The key '" + key + "' cannot be kept in the stub store", "InvalidArgument", HttpStatusCode.BadRequest);
            }
            return key;
        }

        /// <returns>whether the key maps to a relative path under the bucket folder, distinct from other keys</returns>
        private static bool IsStorable(string key)
        {
            if (string.IsNullOrEmpty(key) || key.IndexOf('\\') >= 0)
            {
                return false;
            }
            string[] segments = key.Split('/');
            for (int i = 0; i < segments.Length; i++)
            {
                bool trailing = i == segments.Length - 1 && i > 0;
                if ((segments[i].Length == 0 && !trailing) || segments[i] == "." || segments[i] == ".."
                    || segments[i] == FOLDER_MARKER)
                {
                    return false;
                }
            }
            return true;
        }

        private static string DecodeToken(string token)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(token));
            }
            catch (FormatException)
            {
                throw Error("The continuation token provided is incorrect", "InvalidArgument", HttpStatusCode.BadRequest);
            }
        }

        /// <summary>
        /// Writes the file through a temporary file, so that a failed write leaves the former content.
        /// </summary>
        /// <returns>the lowercase hex MD5 of what was written</returns>
        private static string WriteFile(string file, Action<Stream> write)
        {
            string temp = Path.Combine(StubStore.Root, "s3-tmp", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.GetDirectoryName(temp));
            try
            {
                byte[] hash;
                using (MD5 md5 = MD5.Create())
                {
                    using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
                    using (var hashing = new CryptoStream(output, md5, CryptoStreamMode.Write))
                    {
                        write(hashing);
                        hashing.FlushFinalBlock();
                    }
                    hash = md5.Hash;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                DeleteFile(file);
                File.Move(temp, file);
                return Hex(hash);
            }
            finally
            {
                DeleteFile(temp);
            }
        }

        private static void DeleteFile(string file)
        {
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Copies <paramref name="limit"/> bytes from the input's position, or up to its end when the limit is 0.
        /// </summary>
        private static void CopyBytes(Stream input, Stream output, long limit)
        {
            var buffer = new byte[81920];
            long left = limit > 0 ? limit : long.MaxValue;
            int read;
            while (left > 0 && (read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0)
            {
                output.Write(buffer, 0, read);
                left -= read;
            }
        }

        private static string ETagOf(string file)
        {
            string md5 = HashFile(file);
            string sidecar = SidecarFile(file);
            if (File.Exists(sidecar))
            {
                string[] lines = File.ReadAllText(sidecar).Split('\n');
                if (lines.Length == 2 && lines[0] == md5)
                {
                    return lines[1];
                }
            }
            return Quote(md5);
        }

        private static string HashFile(string file)
        {
            using (MD5 md5 = MD5.Create())
            using (var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                return Hex(md5.ComputeHash(input));
            }
        }

        private static string Md5Hex(byte[] bytes)
        {
            using (MD5 md5 = MD5.Create())
            {
                return Hex(md5.ComputeHash(bytes));
            }
        }

        private static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        private static string Quote(string value)
        {
            return "\"" + value + "\"";
        }

        private static AmazonS3Exception Error(string message, string errorCode, HttpStatusCode statusCode)
        {
            return new AmazonS3Exception(message, ErrorType.Sender, errorCode,
                Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant(), statusCode);
        }
    }
}
