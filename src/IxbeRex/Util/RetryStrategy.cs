using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace IxbeRex.Util
{
    /// <summary>
    /// Calls an operation again, after a delay, while it fails with an exception that one of the deciders accepts.
    /// </summary>
    public class RetryStrategy
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(RetryStrategy));

        /// <summary>
        /// The delay doubles with each attempt.
        /// </summary>
        public static readonly Func<int, int, int> EXPONENTIAL_BACKOFF = (attempt, delay) => delay << Math.Min(attempt, 16);

        private static readonly Func<int, int, int> CONSTANT_DELAY = (attempt, delay) => delay;

        private readonly IList<Func<Exception, bool>> deciders;
        private readonly int maxRetries;
        private readonly int delay;
        private readonly Func<int, int, int> backoff;

        public RetryStrategy(Func<Exception, bool> decider, int maxRetries, int delay)
            : this(new List<Func<Exception, bool>> { decider }, maxRetries, delay, CONSTANT_DELAY)
        {
        }

        public RetryStrategy(IList<Func<Exception, bool>> deciders, int maxRetries, int delay, Func<int, int, int> backoff)
        {
            this.deciders = deciders;
            this.maxRetries = maxRetries;
            this.delay = delay;
            this.backoff = backoff;
        }

        public void Call(Action action, OnRetriesExhaustedThrow onRetriesExhausted = OnRetriesExhaustedThrow.OriginalException)
        {
            Call(action.ToFunc(), onRetriesExhausted);
        }

        public T Call<T>(Func<T> func, OnRetriesExhaustedThrow onRetriesExhausted = OnRetriesExhaustedThrow.OriginalException)
        {
            var failures = new List<Exception>();
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return func();
                }
                catch (Exception e) when (IsRetryable(e))
                {
                    if (OnFailure(e, failures, attempt, onRetriesExhausted))
                    {
                        return default(T);
                    }
                    Thread.Sleep(backoff(attempt, delay));
                }
            }
        }

        public async Task Call(Func<Task> func, OnRetriesExhaustedThrow onRetriesExhausted = OnRetriesExhaustedThrow.OriginalException)
        {
            var failures = new List<Exception>();
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    await func();
                    return;
                }
                catch (Exception e) when (IsRetryable(e))
                {
                    if (OnFailure(e, failures, attempt, onRetriesExhausted))
                    {
                        return;
                    }
                }
                await Task.Delay(backoff(attempt, delay));
            }
        }

        private bool IsRetryable(Exception e)
        {
            return deciders.Any(decider => decider(e));
        }

        /// <returns>whether the retries are exhausted and the call returns the default value</returns>
        private bool OnFailure(Exception e, List<Exception> failures, int attempt, OnRetriesExhaustedThrow onRetriesExhausted)
        {
            failures.Add(e);
            if (attempt < maxRetries)
            {
                LOG.Warn($"Attempt {attempt + 1} of {maxRetries + 1} failed, retrying", e);
                return false;
            }
            if (onRetriesExhausted == OnRetriesExhaustedThrow.RETURN_DEFAULT)
            {
                LOG.Warn($"Attempt {attempt + 1} of {maxRetries + 1} failed, giving up", e);
                return true;
            }

            if (onRetriesExhausted == OnRetriesExhaustedThrow.ExceededRetryThresholdException)
            {
                throw new ExceededRetryThresholdException(e, failures);
            }
            ExceptionDispatchInfo.Capture(e).Throw();
            return false;
        }
    }
}
