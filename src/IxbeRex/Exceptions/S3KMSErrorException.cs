/*
 * Retryable exception for KMS-related S3 failures. It keeps the S3 request id and extended request
 * id so a failing call can be traced.
 */
using System;

namespace IxbeRex.Exceptions
{
    public class S3KMSErrorException : RetryableException
    {
        public readonly String RequestId;
        public readonly String ExtendedRequestId;

        public S3KMSErrorException(String requestId, String extendedRequestId, String msg, Exception cause )
            : base(msg, cause)
        {
            RequestId = requestId;
            ExtendedRequestId = extendedRequestId;
        }
    }
}
