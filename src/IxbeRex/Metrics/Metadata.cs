/*
 * Holds a report's partition id together with fixed minimum and maximum period strings.
 */
using Amazon;
using IxbeRex.Util;

namespace IxbeRex.Metrics
{
    public class Metadata
    {
        public readonly string PartitionId;
        public readonly string MinPeriod = "OneMinute";
        public readonly string MaxPeriod = "OneHour";

        public Metadata(string partitionId)
        {
            PartitionId = partitionId;
        }
    }
}
