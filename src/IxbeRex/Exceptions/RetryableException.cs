using System;

namespace IxbeRex.Exceptions
{
    /// <summary>
    /// A failure that the retry strategies may retry.
    /// </summary>
    public class RetryableException : Exception
    {
        public RetryableException()
        {
        }

        public RetryableException(string message) : base(message)
        {
        }

        public RetryableException(string message, Exception cause) : base(message, cause)
        {
        }
    }
}
