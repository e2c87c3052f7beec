using System.Collections.Generic;
using IxbeRex.Util;

namespace IxbeRex.Metrics
{
    /// <summary>
    /// Interface for metrics recorder that reports metrics to the metric reporting service.
    /// </summary>
    public interface IRecorder
    {
        /// <summary>
        /// Records a list of metrics that will all be sent in the same request.
        /// </summary>
        void Record(IList<Metric> batch);

        /// <summary>
        /// Record the contents of a circular buffer block.
        /// </summary>
        void Record(MetricsCircularBuffer.MetricsBlock block);
    }
}
