using System;
using System.Runtime.ExceptionServices;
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
    }
}
