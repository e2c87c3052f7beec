/*
 * Signals that concurrent operations conflicted. It derives from RetryableException, so code that
 * handles that base type also catches it, and each of its three constructors passes straight
 * through to the base.
 */
using System;
using IxbeRex.Exceptions;

namespace RenvaLia.StorageProvider.Exceptions
{
    public class ConcurrentConflictingOperationsException : RetryableException
    {
        public ConcurrentConflictingOperationsException()
                : base()
        {
        }

        public ConcurrentConflictingOperationsException(string message)
                : base(message)
        {
        }

        public ConcurrentConflictingOperationsException(String message, Exception cause)
                : base(message, cause)
        {
        }
    }
}
