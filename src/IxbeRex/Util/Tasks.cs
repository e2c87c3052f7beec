using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace IxbeRex.Util
{
    public static class Tasks
    {
        /// <summary>
        /// Waits for the task and throws the task's own exception rather than an AggregateException.
        /// </summary>
        /// <exception cref="TimeoutException">the task did not complete within the timeout</exception>
        public static T AwaitFlattenAggregateException<T>(Task<T> task, TimeSpan timeout)
        {
            try
            {
                if (!task.Wait(timeout))
                {
                    throw new TimeoutException("Task did not complete within " + timeout);
                }
                return task.Result;
            }
            catch (AggregateException e)
            {
                ExceptionDispatchInfo.Capture(e.Flatten().InnerException).Throw();
                throw;
            }
        }

        /// <summary>
        /// Waits for the task's result.
        /// </summary>
        /// <exception cref="TimeoutException">the task did not complete within the timeout</exception>
        /// <exception cref="AggregateException">the task failed</exception>
        public static T Await<T>(Task<T> task, TimeSpan timeout)
        {
            if (!task.Wait(timeout))
            {
                throw new TimeoutException("Task did not complete within " + timeout);
            }
            return task.Result;
        }

        /// <summary>
        /// Polls until the function has a value.
        /// </summary>
        /// <exception cref="TimeoutException">the function had no value within the timeout</exception>
        public static T Await<T>(Func<Optional<T>> poll, TimeSpan timeout, int delayInMilliseconds)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                Optional<T> result = poll();
                if (result.HasValue)
                {
                    return result.Value;
                }
                if (DateTime.UtcNow >= deadline)
                {
                    throw new TimeoutException("No result within " + timeout);
                }
                Thread.Sleep(delayInMilliseconds);
            }
        }
    }
}
