/*
 * Groups a list of metrics with a Metadata built from the partition id and a fixed namespace
 * string.
 */
using System.Collections.Generic;
using Amazon;
using IxbeRex.Util;

namespace IxbeRex.Metrics
{
    public class MetricReport
    {
        public readonly Metadata Metadata;
        public readonly IList<Metric> Metrics;
        public readonly string Namespace = "Amazon/Schema/Service";

        public MetricReport(string partitionId, IList<Metric> metrics)
        {
            Metadata = new Metadata(partitionId);
            Metrics = metrics;
        }
    }
}
