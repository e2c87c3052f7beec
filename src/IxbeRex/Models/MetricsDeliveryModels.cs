using System;
using System.Collections.Generic;
using IxbeRex.Metrics;

namespace IxbeRex.Models
{
    /// <summary>
    /// The metrics that one call to the metrics delivery service publishes.
    /// </summary>
    public class MetricModel
    {
        public string Version { get; set; }
        public string Host { get; set; }
        public IList<Metric> Metrics { get; set; }
    }

    /// <summary>
    /// The token that the metrics delivery service hands out, and when it expires.
    /// </summary>
    public class SecurityTokenInfo
    {
        public string Token { get; set; }
        public DateTime TokenExpirationUtc { get; set; }
    }
}
