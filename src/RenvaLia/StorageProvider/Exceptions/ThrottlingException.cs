/*
 * Exception types for throttling. SelfThrottlingException subclasses ThrottlingException, so any
 * catch or type check for ThrottlingException also matches it.
 */
using System;

namespace RenvaLia.StorageProvider.Exceptions
{
    public class ThrottlingException : Exception
    {
        public ThrottlingException() : base() { }

        /// <summary>
        /// Reuses the wrapped exception's message and keeps that exception as the inner cause.
        /// </summary>
        public ThrottlingException(Exception e) : base(e.Message, e){ }
    }

    public class SelfThrottlingException : ThrottlingException
    {
        public SelfThrottlingException() : base() { }

        public SelfThrottlingException(Exception e) : base(e) { }
    }
}
