using System;
using System.Collections.Generic;

namespace IxbeRex.Metrics
{
    /// <summary>
    /// A fixed-size buffer of metrics: when it is full, a new metric replaces the oldest one.
    /// </summary>
    public class MetricsCircularBuffer
    {
        private readonly Metric[] buffer;
        private readonly object bufferLock = new object();
        private int start;
        private int count;

        public MetricsCircularBuffer(int capacity)
        {
            buffer = new Metric[capacity];
        }

        public void Add(Metric metric)
        {
            lock (bufferLock)
            {
                buffer[(start + count) % buffer.Length] = metric;
                if (count < buffer.Length)
                {
                    count++;
                }
                else
                {
                    start = (start + 1) % buffer.Length;
                }
            }
        }

        /// <summary>
        /// Removes the metrics that the buffer holds and hands them on as one block.
        /// </summary>
        public MetricsBlock TakeBlock()
        {
            lock (bufferLock)
            {
                var metrics = new Metric[count];
                for (int i = 0; i < count; i++)
                {
                    metrics[i] = buffer[(start + i) % buffer.Length];
                    buffer[(start + i) % buffer.Length] = null;
                }
                start = 0;
                count = 0;
                return new MetricsBlock(metrics);
            }
        }

        public class MetricsBlock
        {
            private readonly Metric[] metrics;

            internal MetricsBlock(Metric[] metrics)
            {
                this.metrics = metrics;
            }

            public int Count => metrics.Length;

            public void ForEach(Action<Metric> action)
            {
                Array.ForEach(metrics, action);
            }
        }
    }
}
