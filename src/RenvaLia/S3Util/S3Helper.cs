using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.WorkDocs.Model;
using IxbeRex.Metrics;
using log4net;

namespace RenvaLia.S3Util
{
    /// <summary>
    /// Uploads the content of a document version to S3: in one PUT to the upload URL that WorkDocs hands out, or,
    /// for large files, in parts to the S3 object that WorkDocs names, with the credentials it hands out.
    /// </summary>
    public class S3Helper : MultipartUploader
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(S3Helper));

        private const long MULTIPART_UPLOAD_CRITERIA_BYTES = 16 * ONE_MB;
        private const long PART_SIZE_BYTES = 8 * ONE_MB;

        private readonly RegionEndpoint region;

        public AmazonS3DriveConfig AmazonS3Config { get; }

        public long MultipartUploadCriteriaBytes => getMultipartUploadCriteriaBytes();

        public S3Helper(IMetricsReporter metricsReporter, RegionEndpoint region)
        {
            this.metricsReporter = metricsReporter as MetricsReporter;
            this.region = region;
            AmazonS3Config = new AmazonS3DriveConfig { RegionEndpoint = region };
        }

        public override long getMultipartUploadCriteriaBytes()
        {
            return MULTIPART_UPLOAD_CRITERIA_BYTES;
        }

        /// <returns>the MD5 hash of the uploaded content, in lowercase hex</returns>
        public string UploadDocumentToS3(string contentType, Stream inputStream, string fileFullPath,
            InitiateDocumentVersionUploadResponse initiateResponse, bool multipartUpload, MetricsReport report)
        {
            inputStream.Seek(0, SeekOrigin.Begin);
            UploadMetadata upload = initiateResponse.UploadMetadata;
            using (MD5 md5 = MD5.Create())
            {
                if (multipartUpload)
                {
                    Credentials credentials = upload.Credentials;
                    UploadInParts(new S3AccessDetails(upload.BucketName, upload.Key,
                        new SessionBELLATIACredentials(credentials.AccessKeyId, credentials.SecretKey, credentials.SessionToken)),
                        contentType, inputStream, md5, report);
                }
                else
                {
                    Put(upload, contentType, inputStream, md5);
                }
                LOG.Debug("Uploaded to S3: file='" + fileFullPath + "', multipart='" + multipartUpload + "'");
                return BitConverter.ToString(md5.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        private void Put(UploadMetadata upload, string contentType, Stream inputStream, MD5 md5)
        {
            HttpWebRequest request = WebRequest.CreateHttp(upload.UploadUrl);
            request.Method = "PUT";
            request.UserAgent = AmazonS3Config.UserAgent;
            request.ContentLength = inputStream.Length - inputStream.Position;
            foreach (KeyValuePair<string, string> header in upload.SignedHeaders)
            {
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    request.ContentType = header.Value ?? contentType;
                }
                else
                {
                    request.Headers[header.Key] = header.Value;
                }
            }
            byte[] buffer = new byte[81920];
            int read;
            using (Stream requestStream = request.GetRequestStream())
            {
                while ((read = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    md5.TransformBlock(buffer, 0, read, null, 0);
                    requestStream.Write(buffer, 0, read);
                }
            }
            md5.TransformFinalBlock(new byte[0], 0, 0);
            using (request.GetResponse())
            {
            }
        }

        private void UploadInParts(S3AccessDetails details, string contentType, Stream inputStream, MD5 md5,
            MetricsReport report)
        {
            using (AmazonS3Client s3 = new AmazonS3Client(details.Credentials, AmazonS3Config))
            {
                string uploadId = s3.InitiateMultipartUpload(new InitiateMultipartUploadRequest
                {
                    BucketName = details.BucketName, Key = details.Key, ContentType = contentType
                }).UploadId;
                try
                {
                    List<PartETag> parts = new List<PartETag>();
                    byte[] buffer = new byte[PART_SIZE_BYTES];
                    int read;
                    while ((read = ReadPart(inputStream, buffer)) > 0)
                    {
                        md5.TransformBlock(buffer, 0, read, null, 0);
                        UploadPartResponse part = s3.UploadPart(new UploadPartRequest
                        {
                            BucketName = details.BucketName, Key = details.Key, UploadId = uploadId,
                            PartNumber = parts.Count + 1, PartSize = read, InputStream = new MemoryStream(buffer, 0, read)
                        });
                        parts.Add(new PartETag(part.PartNumber, part.ETag));
                    }
                    md5.TransformFinalBlock(new byte[0], 0, 0);
                    report.AddCount("Parts", parts.Count);
                    s3.CompleteMultipartUpload(new CompleteMultipartUploadRequest
                    {
                        BucketName = details.BucketName, Key = details.Key, UploadId = uploadId, PartETags = parts
                    });
                }
                catch
                {
                    s3.AbortMultipartUpload(new AbortMultipartUploadRequest
                    {
                        BucketName = details.BucketName, Key = details.Key, UploadId = uploadId
                    });
                    throw;
                }
            }
        }

        private static int ReadPart(Stream inputStream, byte[] buffer)
        {
            int total = 0;
            int read;
            while (total < buffer.Length && (read = inputStream.Read(buffer, total, buffer.Length - total)) > 0)
            {
                total += read;
            }
            return total;
        }
    }
}
