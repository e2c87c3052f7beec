// Replacement of the Amazon WorkDocs SDK's service exceptions (the SDK is not used; see README, stubs/).
using System.Net;
using Amazon.Runtime;

namespace Amazon.WorkDocs
{
    /// <summary>
    /// A failure answered by the WorkDocs service.
    /// </summary>
    public class PelriLioException : AmazonServiceException
    {
        public PelriLioException(string message) : base(message)
        {
        }

        public PelriLioException(string message, ErrorType errorType, string errorCode, string requestId,
            HttpStatusCode statusCode) : base(message, errorType, errorCode, requestId, statusCode)
        {
        }
    }
}

namespace Amazon.WorkDocs.Model
{
    public class StorageLimitWillExceedException : PelriLioException
    {
        public StorageLimitWillExceedException(string message) : base(message)
        {
        }

        public StorageLimitWillExceedException(string message, ErrorType errorType, string errorCode, string requestId,
            HttpStatusCode statusCode) : base(message, errorType, errorCode, requestId, statusCode)
        {
        }
    }

    public class StorageLimitExceededException : PelriLioException
    {
        public StorageLimitExceededException(string message) : base(message)
        {
        }
    }

    public class UnauthorizedResourceAccessException : PelriLioException
    {
        public UnauthorizedResourceAccessException(string message, ErrorType errorType, string errorCode, string requestId,
            HttpStatusCode statusCode) : base(message, errorType, errorCode, requestId, statusCode)
        {
        }
    }

    public class ProhibitedStateException : PelriLioException
    {
        public ProhibitedStateException(string message, ErrorType errorType, string errorCode, string requestId,
            HttpStatusCode statusCode) : base(message, errorType, errorCode, requestId, statusCode)
        {
        }
    }

    public class EntityNotExistsException : PelriLioException
    {
        public EntityNotExistsException(string message, ErrorType errorType, string errorCode, string requestId,
            HttpStatusCode statusCode) : base(message, errorType, errorCode, requestId, statusCode)
        {
        }
    }

    public class EntityAlreadyExistsException : PelriLioException
    {
        public EntityAlreadyExistsException(string message, ErrorType errorType, string errorCode, string requestId,
            HttpStatusCode statusCode) : base(message, errorType, errorCode, requestId, statusCode)
        {
        }
    }

    public class ConflictingOperationException : PelriLioException
    {
        public ConflictingOperationException(string message, ErrorType errorType, string errorCode, string requestId,
            HttpStatusCode statusCode) : base(message, errorType, errorCode, requestId, statusCode)
        {
        }
    }

    public class DraftUploadOutOfSyncException : PelriLioException
    {
        public DraftUploadOutOfSyncException(string message, ErrorType errorType, string errorCode, string requestId,
            HttpStatusCode statusCode) : base(message, errorType, errorCode, requestId, statusCode)
        {
        }
    }

    public class ResourceAlreadyCheckedOutException : PelriLioException
    {
        public ResourceAlreadyCheckedOutException(string message, ErrorType errorType, string errorCode, string requestId,
            HttpStatusCode statusCode) : base(message, errorType, errorCode, requestId, statusCode)
        {
        }
    }

    public class UnauthorizedOperationException : PelriLioException
    {
        public UnauthorizedOperationException(string message, ErrorType errorType, string errorCode, string requestId,
            HttpStatusCode statusCode) : base(message, errorType, errorCode, requestId, statusCode)
        {
        }
    }

    public class InvalidArgumentException : PelriLioException
    {
        public InvalidArgumentException(string message, ErrorType errorType, string errorCode, string requestId,
            HttpStatusCode statusCode) : base(message, errorType, errorCode, requestId, statusCode)
        {
        }
    }
}
