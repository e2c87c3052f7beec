// Replacement of the Amazon SDK's S3 request and response types (the SDK is not used; see README, stubs/).
using System;
using System.Collections.Generic;
using System.IO;
using Amazon.Runtime;

namespace Amazon.S3.Model
{
    public class S3Object
    {
        public string BucketName { get; set; }
        public string Key { get; set; }
        public long Size { get; set; }
        public DateTime LastModified { get; set; }
        public string ETag { get; set; }
    }

    public class ListObjectsV2Request : AmazonWebServiceRequest
    {
        public string BucketName { get; set; }
        public string Prefix { get; set; }
        public string Delimiter { get; set; }
        public int MaxKeys { get; set; }
        public string ContinuationToken { get; set; }
    }

    public class ListObjectsV2Response : AmazonWebServiceResponse
    {
        public List<S3Object> S3Objects { get; set; } = new List<S3Object>();
        public List<string> CommonPrefixes { get; set; } = new List<string>();
        public bool IsTruncated { get; set; }
        public string NextContinuationToken { get; set; }
        public int KeyCount { get; set; }
    }

    public class PutObjectRequest : AmazonWebServiceRequest
    {
        public string BucketName { get; set; }
        public string Key { get; set; }
        public Stream InputStream { get; set; }
        public string FilePath { get; set; }
        public string ContentBody { get; set; }
        public string ContentType { get; set; }
    }

    public class PutObjectResponse : AmazonWebServiceResponse
    {
        public string ETag { get; set; }
    }

    public class GetObjectRequest : AmazonWebServiceRequest
    {
        public string BucketName { get; set; }
        public string Key { get; set; }
    }

    public class GetObjectResponse : AmazonWebServiceResponse, IDisposable
    {
        public Stream ResponseStream { get; set; }
        public long ContentLength { get; set; }
        public string ETag { get; set; }
        public DateTime LastModified { get; set; }
        public string Key { get; set; }
        public string BucketName { get; set; }

        public void Dispose()
        {
            ResponseStream?.Dispose();
        }
    }

    public class GetObjectMetadataRequest : AmazonWebServiceRequest
    {
        public string BucketName { get; set; }
        public string Key { get; set; }
    }

    public class GetObjectMetadataResponse : AmazonWebServiceResponse
    {
        public long ContentLength { get; set; }
        public string ETag { get; set; }
        public DateTime LastModified { get; set; }
    }

    public class DeleteObjectRequest : AmazonWebServiceRequest
    {
        public string BucketName { get; set; }
        public string Key { get; set; }
    }

    public class DeleteObjectResponse : AmazonWebServiceResponse
    {
    }

    public class CopyObjectRequest : AmazonWebServiceRequest
    {
        public string SourceBucket { get; set; }
        public string SourceKey { get; set; }
        public string DestinationBucket { get; set; }
        public string DestinationKey { get; set; }
    }

    public class CopyObjectResponse : AmazonWebServiceResponse
    {
        public string ETag { get; set; }
    }

    public class InitiateMultipartUploadRequest : AmazonWebServiceRequest
    {
        public string BucketName { get; set; }
        public string Key { get; set; }
        public string ContentType { get; set; }
    }

    public class InitiateMultipartUploadResponse : AmazonWebServiceResponse
    {
        public string UploadId { get; set; }
        public string BucketName { get; set; }
        public string Key { get; set; }
    }

    public class UploadPartRequest : AmazonWebServiceRequest
    {
        public string BucketName { get; set; }
        public string Key { get; set; }
        public string UploadId { get; set; }
        public int PartNumber { get; set; }
        public long PartSize { get; set; }
        public Stream InputStream { get; set; }
    }

    public class UploadPartResponse : AmazonWebServiceResponse
    {
        public string ETag { get; set; }
        public int PartNumber { get; set; }
    }

    public class PartETag
    {
        public int PartNumber { get; set; }
        public string ETag { get; set; }

        public PartETag()
        {
        }

        public PartETag(int partNumber, string eTag)
        {
            PartNumber = partNumber;
            ETag = eTag;
        }
    }

    public class CompleteMultipartUploadRequest : AmazonWebServiceRequest
    {
        public string BucketName { get; set; }
        public string Key { get; set; }
        public string UploadId { get; set; }
        public List<PartETag> PartETags { get; set; } = new List<PartETag>();
    }

    public class CompleteMultipartUploadResponse : AmazonWebServiceResponse
    {
        public string ETag { get; set; }
        public string Key { get; set; }
        public string BucketName { get; set; }
    }

    public class AbortMultipartUploadRequest : AmazonWebServiceRequest
    {
        public string BucketName { get; set; }
        public string Key { get; set; }
        public string UploadId { get; set; }
    }

    public class AbortMultipartUploadResponse : AmazonWebServiceResponse
    {
    }
}
