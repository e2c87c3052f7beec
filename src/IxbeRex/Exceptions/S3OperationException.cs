/*
 * Retryable exception tagged with the S3Operation that failed. It can also carry the request ids.
 */
using System;

namespace IxbeRex.Exceptions
{
    public class S3OperationException : RetryableException
    {
        public readonly S3Operation Operation;
        public readonly String RequestId;
        public readonly String ExtendedRequestId;

        /// <summary>
        /// Leaves RequestId and ExtendedRequestId null, for failures where no response ids are
        /// available.
        /// </summary>
        public S3OperationException(S3Operation operation, String msg, Exception cause )
            : base(msg, cause)
        {
            Operation = operation;
        }

        public S3OperationException(S3Operation operation, String requestId, String extendedRequestId, String msg, Exception cause )
            : base(msg, cause)
        {
            Operation = operation;
            RequestId = requestId;
            ExtendedRequestId = extendedRequestId;
        }
    }
}
