using System;
using System.Collections.Generic;

namespace IxbeRex.Util
{
    /// <summary>
    /// Thrown by a <see cref="RetryStrategy"/> when its retries are exhausted.
    /// </summary>
    public class ExceededRetryThresholdException : AggregateException
    {
        public readonly Exception SeedException;

        public ExceededRetryThresholdException(Exception seedException, IEnumerable<Exception> innerExceptions)
            : base("Exceeded retry threshold", innerExceptions ?? new Exception[0])
        {
            SeedException = seedException;
        }
    }
}
