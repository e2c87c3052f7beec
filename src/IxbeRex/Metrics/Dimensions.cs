/*
 * Holds the dimension values of one metric; most are fixed when the object is built, and
 * HostGroup, Host, MetricClass and Instance always keep fixed defaults.
 */
using Amazon;
using Newtonsoft.Json;
using IxbeRex.Util;

namespace IxbeRex.Metrics
{
    public class Dimensions
    {
        /// <summary>
        /// Left out of the JSON; MWSRecorder reads it only to group metrics by region.
        /// </summary>
        [JsonIgnore]
        public readonly Optional<RegionEndpoint> Region;
        public readonly string DataSet;
        public readonly string Marketplace;
        public readonly string ServiceName;
        private string _methodName;
        public string MethodName
        {
            // The raw value is stored and Metric.Sanitize runs on every read, so changes in the
            // sanitizer also apply to values already set.
            get { return Metric.Sanitize(_methodName); }
            set { _methodName = value; }
        }
        public readonly string Client;

        public readonly string HostGroup = "ALL";
        public readonly string Host = "ALL";
        public readonly string MetricClass = "NONE";
        public readonly string Instance = "NONE";

        public Dimensions(Optional<RegionEndpoint> region, string dataSet,
            string marketplace, string serviceName, string methodName, string client)
        {
            DataSet = dataSet;
            Region = region;
            Marketplace = marketplace;
            ServiceName = serviceName;
            MethodName = methodName;
            Client = client;
        }
    }
}
