// Replacement of the Amazon SDK's S3 service exception (the SDK is not used; see README, stubs/).
using System.Net;
using Amazon.Runtime;

namespace Amazon.S3
{
    /// <summary>
    /// A failure answered by the S3 service, such as "NoSuchKey" or "NoSuchUpload".
    /// </summary>
    public class AmazonS3Exception : AmazonServiceException
    {
        public AmazonS3Exception(string message) : base(message)
        {
        }

        public AmazonS3Exception(string message, ErrorType errorType, string errorCode, string requestId,
            HttpStatusCode statusCode) : base(message, errorType, errorCode, requestId, statusCode)
        {
        }
    }
}
