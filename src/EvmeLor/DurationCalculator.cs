using System;
using System.Linq;

namespace EvmeLor
{
    /// <summary>
    /// Describe the managed execution of method by storing the interval ticks on the given method.
    /// </summary>
    public class DurationCalculator
    {
        // totalBusyDuration shows the total of busy duration as if each method has been executed sequentially from
        // start of session to the end.  We know this is not the case since we have multiple user thread.  Actual
        // execution is done by splitting the time.

        // Example, if we have two threads, T1 and T2, each running a method on itself, this is how the timing may be distributed.
        //      |-------T1--------|
        //              |-------T2--------|
        // totalBusyDuration = T1 + T2
        // busyDuration =  T1 + end2-lastend1

        // However, this is not an idle time.  All we did is to increase the overlap function by the concurrent parallel execution of the same.

        private long _lastEnd = 0;
        private bool _started = false;

        public long TotalBusyDuration { get; private set; } = 0;
        public long OverlapBusyDuration { get; private set; } = 0;

        public long IdleDuration { get; private set; } = 0;


        /// <summary>
        /// Repeated calls are ignored until Stop, so _lastEnd is never reset in the middle of a
        /// session.
        /// </summary>
        public void Start(long initValue)
        {
            if (_started == false)
            {
                _lastEnd = initValue;
                _started = true;
            }
        }

        public void AddInterval(long start, long end)
        {
            // Intervals reported before Start or after Stop are dropped.
            if (_started == false)
            {
                return;
            }

            lock (this)
            {
                TotalBusyDuration += (end - start);

                if (end > _lastEnd)
                {
                    // Only the part past _lastEnd counts. With _lastEnd=10, interval 5..15 adds 10
                    // to total but 5 to overlap.
                    OverlapBusyDuration += (end - Math.Max(start, _lastEnd));
                }

                if (start > _lastEnd)
                {
                    // With _lastEnd=10, interval 12..15 adds 2 idle and 3 overlap.
                    IdleDuration += (start - _lastEnd);
                }

                // Max keeps an interval that ends earlier from moving _lastEnd backwards.
                _lastEnd = Math.Max(_lastEnd, end);
            }
        }

        public void Stop(long finalValue)
        {
            if (_started == false)
            {
                return;
            }

            _started = false;
            // The gap after the last interval counts as idle, or nothing if finalValue is not past
            // _lastEnd.
            IdleDuration += (finalValue > _lastEnd) ? finalValue - _lastEnd : 0;
        }
    }
}
