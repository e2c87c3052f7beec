using System;
using System.Threading;

namespace IxbeRex.Util
{
    /// <summary>
    /// Lets through at most the given number of calls per second, spread evenly: a call waits for its turn,
    /// and gives up with a <see cref="TimeoutException"/> when its turn is further away than the timeout.
    /// </summary>
    public class ThrottleManager : IThrottleManager
    {
        private readonly TimeSpan interval;
        private readonly ITimeProvider timeProvider;
        private readonly object turnLock = new object();
        private DateTime nextTurn = DateTime.MinValue;

        public ThrottleManager(int transactionsPerSecond, ITimeProvider timeProvider)
        {
            interval = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / Math.Max(transactionsPerSecond, 1));
            this.timeProvider = timeProvider;
        }

        public void Take(TimeSpan timeout)
        {
            TimeSpan wait;
            lock (turnLock)
            {
                DateTime now = timeProvider.UtcNow;
                DateTime turn = nextTurn > now ? nextTurn : now;
                wait = turn - now;
                if (wait > timeout)
                {
                    throw new TimeoutException("No turn within " + timeout + ", the next one is in " + wait);
                }
                nextTurn = turn + interval;
            }
            if (wait > TimeSpan.Zero)
            {
                Thread.Sleep(wait);
            }
        }
    }
}
