/*
 * Turns a JournalFailureReason and a variant number into a newly built exception object, which is
 * returned and never thrown here. ToException picks the exception type and constructor arguments
 * with a switch on the reason, then for some reasons a nested switch on failureReasonNumber.
 * ToReasonExceptionTuple pairs the reason with the exception that ToException builds. Reasons with
 * a single case ignore the number. An out-of-range number falls back to a plain Exception, except
 * for WebException and IO, which fall back to their own type.
 */
using System;

namespace RenvaLia.Sync
{
    internal static class JournalFailureReasonToSimulatedExceptionMapper
    {
        /// <summary>
        /// These shared placeholders fill every message, error code and request ID argument below.
        /// Exceptions built from them therefore differ only in their type and in the status or enum
        /// arguments each case sets.
        /// </summary>
        private static readonly string SIMULATED_EXCEPTION_MESSAGE = "";
        /// <summary>
        /// Only the Sqlite case uses this value, as the SqliteException error code.
        /// </summary>
        private static readonly int GENERIC_INT_ERRORCODE = -1;
        private static readonly string GENERIC_STRING_ERRORCODE = "";
        private static readonly string SIMULATED_REQUEST_ID = "";

        /// <summary>
        /// Each call builds a new instance. For example, (Throttling, 2) yields
        /// SelfThrottlingException, while (Throttling, 3) reaches the nested default and yields a
        /// plain Exception.
        /// </summary>
        public static Exception ToException(this JournalFailureReason reason, int failureReasonNumber = 1)
        {
            switch (reason)
            {
                case JournalFailureReason.RetryableAndSubTypes:
                    switch (failureReasonNumber)
                    {
                        case 1: return new IxbeRex.Exceptions.RetryableException();
                        // Variant 2 passes null for both the seed exception and the inner
                        // exceptions.
                        case 2: return new IxbeRex.Util.ExceededRetryThresholdException(seedException: null, innerExceptions: null);
                        default: return new Exception();
                    }

                case JournalFailureReason.NoServerConnection: return new Util.Net.NoServerConnectionException();

                case JournalFailureReason.InvalidAccessToken: return new Sync.Exceptions.InvalidAccessTokenException();

                case JournalFailureReason.Throttling:
                    switch (failureReasonNumber)
                    {
                        case 1: return new StorageProvider.Exceptions.ThrottlingException();
                        case 2: return new StorageProvider.Exceptions.SelfThrottlingException();
                        default: return new Exception();
                    }

                // The inner WebException carries SecureChannelFailure as its Status, so code that
                // inspects the inner exception sees that status. The ErrorType and HttpStatusCode
                // arguments are the default enum values.
                case JournalFailureReason.AmazonServiceUnknownWithWebException:
                    return new Amazon.Runtime.AmazonServiceException(
                        SIMULATED_EXCEPTION_MESSAGE,
                        new System.Net.WebException("", System.Net.WebExceptionStatus.SecureChannelFailure),
                        default(Amazon.Runtime.ErrorType),
                        GENERIC_STRING_ERRORCODE,
                        SIMULATED_REQUEST_ID,
                        default(System.Net.HttpStatusCode));

                // Unlike most nested switches, the default here returns a WebException rather than
                // a plain Exception. A caller passing 7 therefore still gets a WebException, with
                // the same shape as variant 1.
                case JournalFailureReason.WebException:
                    switch (failureReasonNumber)
                    {
                        case 1: return new System.Net.WebException();
                        case 2: return new System.Net.WebException("", System.Net.WebExceptionStatus.ProtocolError);
                        case 3: return new System.Net.WebException("", System.Net.WebExceptionStatus.Timeout);
                        case 4: return new System.Net.WebException("", System.Net.WebExceptionStatus.ConnectFailure);
                        default: return new System.Net.WebException();
                    }

                case JournalFailureReason.WDHardlinkNotFound: return new Cache.Exceptions.WDHardlinkNotFoundException(SIMULATED_EXCEPTION_MESSAGE);

                case JournalFailureReason.MaxRecoveredCopiesExceeded: return new Cache.Exceptions.MaxRecoveredCopiesExceededException(SIMULATED_EXCEPTION_MESSAGE);

                case JournalFailureReason.MSMQUnavailable: return new Sync.Exceptions.SimulatedJournalUnavailableException(Exceptions.JournalProvider.MSMQ, SIMULATED_EXCEPTION_MESSAGE);

                // The inner IOException is built with the given HResult constant, and the failure
                // source is fixed to DOWNLOADING_FILE.
                case JournalFailureReason.LowLocalDiskSpace: return new IxbeRex.Exceptions.LowDiskSpaceException(
                    IxbeRex.Exceptions.LowDiskSpaceFailureSource.DOWNLOADING_FILE, SIMULATED_EXCEPTION_MESSAGE, new System.IO.IOException("", -2147024784));

                case JournalFailureReason.Sqlite: return new Microsoft.Data.Sqlite.SqliteException(SIMULATED_EXCEPTION_MESSAGE, GENERIC_INT_ERRORCODE);

                // Variant 2 wraps a new IOException inside a MultipartUploadIOException. Variant 1
                // and any out-of-range number both give a bare IOException.
                case JournalFailureReason.IO:
                    switch (failureReasonNumber)
                    {
                        case 1: return new System.IO.IOException();
                        case 2: return new S3Util.MultipartUploadIOException("", new System.IO.IOException());
                        default: return new System.IO.IOException();
                    }

                // Both variants have the same type. Variant 1 uses the full constructor with
                // status Conflict, and variant 2 uses the message-only constructor, so the status
                // is left to that constructor.
                case JournalFailureReason.StorageLimitWillExceed:
                    switch (failureReasonNumber)
                    {
                        case 1:
                            return new Amazon.WorkDocs.Model.StorageLimitWillExceedException(
                                SIMULATED_EXCEPTION_MESSAGE,
                                default(Amazon.Runtime.ErrorType),
                                GENERIC_STRING_ERRORCODE,
                                SIMULATED_REQUEST_ID,
                                System.Net.HttpStatusCode.Conflict);

                        case 2: return new Amazon.WorkDocs.Model.StorageLimitWillExceedException(SIMULATED_EXCEPTION_MESSAGE);

                        default: return new Exception();
                    }

                // This is built with status NotFound. ProhibitedState below uses Conflict.
                case JournalFailureReason.UnauthorizedResourceAccess:
                    return new Amazon.WorkDocs.Model.UnauthorizedResourceAccessException(
                        SIMULATED_EXCEPTION_MESSAGE,
                        default(Amazon.Runtime.ErrorType),
                        GENERIC_STRING_ERRORCODE,
                        SIMULATED_REQUEST_ID,
                        System.Net.HttpStatusCode.NotFound);

                case JournalFailureReason.ProhibitedState:
                    return new Amazon.WorkDocs.Model.ProhibitedStateException(
                        SIMULATED_EXCEPTION_MESSAGE,
                        default(Amazon.Runtime.ErrorType),
                        GENERIC_STRING_ERRORCODE,
                        SIMULATED_REQUEST_ID,
                        System.Net.HttpStatusCode.Conflict);

                // This case and the next build the same exception type and differ only in HTTP
                // status, BadRequest here and InternalServerError next. Handlers that branch on
                // status can be exercised both ways.
                case JournalFailureReason.PelriLioBadRequest:
                    return new Amazon.WorkDocs.PelriLioException(
                        SIMULATED_EXCEPTION_MESSAGE,
                        default(Amazon.Runtime.ErrorType),
                        GENERIC_STRING_ERRORCODE,
                        SIMULATED_REQUEST_ID,
                        System.Net.HttpStatusCode.BadRequest);

                case JournalFailureReason.PelriLioInternalServerError:
                    return new Amazon.WorkDocs.PelriLioException(
                        SIMULATED_EXCEPTION_MESSAGE,
                        default(Amazon.Runtime.ErrorType),
                        GENERIC_STRING_ERRORCODE,
                        SIMULATED_REQUEST_ID,
                        System.Net.HttpStatusCode.InternalServerError);

                // The inner exception is a plain Exception with no message argument.
                case JournalFailureReason.SqliteDatabaseFileNotFound: return new Data.Exceptions.SqliteDatabaseFileNotFoundException(SIMULATED_EXCEPTION_MESSAGE, new Exception());

                // Nine numbered variants cover unrelated exception types. Any other number,
                // including 0 or a negative value, gives a plain Exception, the same result as
                // variant 1.
                case JournalFailureReason.Unknown:
                    switch (failureReasonNumber)
                    {
                        case 1: return new Exception();
                        case 2:
                            return new System.Reflection.TargetInvocationException(
                                new Exception("cause"));
                        case 3:
                            // Variants 3, 4 and 5 all build AmazonUnmarshallingException with the
                            // same literal arguments. They differ only in whether a status is
                            // passed: none, Created, or OK.
                            return new Amazon.Runtime.AmazonUnmarshallingException(
                                "requestId",
                                "lastKnownLocation",
                                new Exception("cause"));
                        case 4:
                            return new Amazon.Runtime.AmazonUnmarshallingException(
                                "requestId",
                                "lastKnownLocation",
                                new Exception("cause"),
                                System.Net.HttpStatusCode.Created);
                        case 5:
                            return new Amazon.Runtime.AmazonUnmarshallingException(
                                "requestId",
                                "lastKnownLocation",
                                new Exception("cause"),
                                System.Net.HttpStatusCode.OK);
                        case 6: return new UnauthorizedAccessException();
                        case 7: return new Amazon.Runtime.AmazonClientException("message");
                        // Unlike the other cases, this one uses literal strings and
                        // ErrorType.Unknown instead of the shared placeholder fields, with status
                        // NotFound.
                        case 8:
                            return new Amazon.WorkDocs.PelriLioException(
                                "message",
                                Amazon.Runtime.ErrorType.Unknown,
                                "errorCode",
                                "requestId",
                                System.Net.HttpStatusCode.NotFound);
                        // The OutOfMemoryException is only constructed and returned, like every
                        // other result here.
                        case 9: return new OutOfMemoryException();
                        default: return new Exception();
                    }


                // Any enum value not listed above, including a value cast from an undefined
                // integer, gets a plain Exception.
                default: return new Exception();
            }
        }

        /// <param name="failureReasonNumber"> the specific FailureReasion for given JournalFailureReason. defaults to 1</param>
        public static Tuple<JournalFailureReason, Exception> ToReasonExceptionTuple(this JournalFailureReason reason, int failureReasonNumber = 1)
        {
            // ToException runs once, and its result becomes the tuple's second item, with the
            // reason as the first. failureReasonNumber is passed through unchanged, so the tuple
            // follows the same variant and fallback rules.
            return Tuple.Create(reason, reason.ToException(failureReasonNumber));
        }
    }
}
