/*
 * Declares exception types for multipart-upload failures. Three derive from RetryableException and
 * wrap any cause under a message. The fourth derives from IOException.
 */
using System;
using RenvaLia.StorageProvider.WorkDocs.Auth;
using IxbeRex.Exceptions;
using Newtonsoft.Json;

namespace RenvaLia.S3Util
{
    internal class MultipartUploadObjectDisposedRetryableException : RetryableException
    {
        public MultipartUploadObjectDisposedRetryableException(string msg, Exception cause) : base(msg, cause)
        {
        }
    }

    internal class MultipartUploadAmazonS3RetryableException : RetryableException
    {
        public MultipartUploadAmazonS3RetryableException(string msg, Exception cause) : base(msg, cause)
        {
        }
    }

    internal class MultipartUploadAmazonServiceRetryableException : RetryableException
    {
        public MultipartUploadAmazonServiceRetryableException(string msg, Exception cause) : base(msg, cause)
        {
        }
    }

    /// <summary>
    /// Unlike the other three, this is not a RetryableException, and its constructor accepts only
    /// an IOException cause.
    /// </summary>
    internal class MultipartUploadIOException : System.IO.IOException
    {
        public MultipartUploadIOException(string msg, System.IO.IOException cause) : base(msg, cause)
        {
        }
    }
}
