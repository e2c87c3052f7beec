using System.IO;
using System.Net;
using IxbeRex.Exceptions;

namespace IxbeRex.Util
{
    public static class RetryStrategies
    {
        public static readonly RetryStrategy DEFAULT_READ_RETRY_STRATEGY = new RetryStrategy(
            new[] { RetryDeciders.ForTypes(typeof(IOException), typeof(WebException), typeof(RetryableException)) },
            3, 100, RetryStrategy.EXPONENTIAL_BACKOFF);

        public static readonly RetryStrategy DEFAULT_WRITE_RETRY_STRATEGY = new RetryStrategy(
            new[] { RetryDeciders.ForTypes(typeof(IOException), typeof(WebException), typeof(RetryableException)) },
            3, 100, RetryStrategy.EXPONENTIAL_BACKOFF);
    }
}
