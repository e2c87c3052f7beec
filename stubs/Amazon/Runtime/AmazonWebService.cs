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
        public HttpStatusCode HttpStatusCode { get; set; } = HttpStatusCode.OK;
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
    /// A failure on the client's side of a call to the cloud service.
    /// </summary>
    public class AmazonClientException : Exception
    {
        public AmazonClientException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A response of the cloud service that could not be read.
    /// </summary>
    public class AmazonUnmarshallingException : AmazonServiceException
    {
        public string LastKnownLocation { get; }

        public AmazonUnmarshallingException(string requestId, string lastKnownLocation, Exception innerException)
            : this(requestId, lastKnownLocation, innerException, default(HttpStatusCode))
        {
        }

        public AmazonUnmarshallingException(string requestId, string lastKnownLocation, Exception innerException,
            HttpStatusCode statusCode)
            : base("Error unmarshalling response back from the service", innerException, ErrorType.Unknown, null, requestId, statusCode)
        {
            LastKnownLocation = lastKnownLocation;
        }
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

        public AmazonServiceException(string message) : base(message)
        {
        }

        public AmazonServiceException(string message, ErrorType errorType, string errorCode, string requestId,
            HttpStatusCode statusCode) : this(message, null, errorType, errorCode, requestId, statusCode)
        {
        }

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
