using System.Collections.Generic;

namespace IxbeRex.Metrics
{
    /// <summary>
    /// A recorder that drops the metrics, for reporters that send nothing (e.g. before the real one is set up).
    /// </summary>
    public class NullRecorder : IRecorder
    {
        public void Record(IList<Metric> batch)
        {
        }

        public void Record(MetricsCircularBuffer.MetricsBlock block)
        {
        }
    }
}
