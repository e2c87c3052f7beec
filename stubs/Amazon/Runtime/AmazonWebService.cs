// Replacement of the Amazon SDK's request, response and service exception types (the SDK is not used; see README, stubs/).
using System;
using System.Net;

namespace Amazon.Runtime
{
    public abstract class AmazonWebServiceRequest
    {
    }

    public class AmazonWebServiceResponse
    {
        public ResponseMetadata ResponseMetadata { get; set; } = new ResponseMetadata();
    }

    public class ResponseMetadata
    {
        public string RequestId { get; set; }
    }

    public enum ErrorType
    {
        Sender,
        Receiver,
        Unknown
    }

    /// <summary>
    /// A failure answered by the cloud service.
    /// </summary>
    public class AmazonServiceException : Exception
    {
        public ErrorType ErrorType { get; }
        public string ErrorCode { get; }
        public string RequestId { get; }
        public HttpStatusCode StatusCode { get; }

        public AmazonServiceException(string message, Exception innerException, ErrorType errorType, string errorCode,
            string requestId, HttpStatusCode statusCode) : base(message, innerException)
        {
            ErrorType = errorType;
            ErrorCode = errorCode;
            RequestId = requestId;
            StatusCode = statusCode;
        }
    }
}
