/*
 * Builds the URLs of the metrics delivery service from an AWS region and a build type, and maps
 * the regions that have a monitoring host to that host name. Both endpoint methods choose the
 * subdomain by the same rules, so the token and publish requests for one build and region go to
 * the same environment.
 */
using System.Collections.Generic;
using Amazon;

namespace IxbeRex
{
    public class MetricsConstants
    {
        private static readonly string MetricsDeliverySystemMetricsPublishEndpoint = "https://{0}.metrics.pelrilio.com/api/v1/metrics";
        private static readonly string MetricsDeliverySystemGetMetricsTokenEndpoint = "https://{0}.metrics.pelrilio.com/api/v1/token";

        private const string MetricsDeliverySystemBaseUrl = "https://{0}.metrics.pelrilio.com/api";

        /// <summary>
        /// Holds host names for the same six regions that the endpoint methods accept as their own.
        /// Indexing this dictionary with any other region throws KeyNotFoundException, so a lookup
        /// for another region has to check for the key or use DefaultMwsRegion.
        /// </summary>
        public static readonly IDictionary<RegionEndpoint, string> MwsEndpoints = new Dictionary<RegionEndpoint, string>
            {
            { RegionEndpoint.USEast1, "monitor-api-public-iad.amazon.com"},
            { RegionEndpoint.USWest2, "monitor-api-public-pdx.amazon.com"},
            { RegionEndpoint.EUWest1, "monitor-api-public-dub.amazon.com"},
            { RegionEndpoint.APNortheast1, "monitor-api-public-nrt.amazon.com"},
            { RegionEndpoint.APSoutheast1, "monitor-api-public-sin.amazon.com"},
            { RegionEndpoint.APSoutheast2, "monitor-api-public-syd.amazon.com"}
        };

        public static readonly RegionEndpoint DefaultMwsRegion = RegionEndpoint.USWest2;

        /// <summary>
        /// ALPHA and LOCAL both use the alpha subdomain, and BETA uses beta, whatever the region
        /// is. PREVIEW and PROD fill the placeholder with the region's system name. For example,
        /// PROD with APSoutheast2 gives "ap-southeast-2", while PROD with EUCentral1, which is not
        /// in the list, falls back to "us-west-2".
        /// </summary>
        public static string GetMetricsDeliverySystemMetricsPublishEndpoint(RegionEndpoint regionEndpoint, BuildType buildType)
        {
            if (buildType == BuildType.ALPHA || buildType == BuildType.LOCAL)
                return string.Format(MetricsDeliverySystemMetricsPublishEndpoint, "alpha");
            else if (buildType == BuildType.BETA)
                return string.Format(MetricsDeliverySystemMetricsPublishEndpoint, "beta");

            return string.Format(MetricsDeliverySystemMetricsPublishEndpoint,
                (regionEndpoint == RegionEndpoint.USEast1
                || regionEndpoint == RegionEndpoint.USWest2
                || regionEndpoint == RegionEndpoint.EUWest1
                || regionEndpoint == RegionEndpoint.APNortheast1
                || regionEndpoint == RegionEndpoint.APSoutheast1
                || regionEndpoint == RegionEndpoint.APSoutheast2) 
                ? regionEndpoint.SystemName 
                : RegionEndpoint.USWest2.SystemName);
        }

        /// <summary>
        /// Picks the subdomain exactly as the publish method does, so a token fetched here comes
        /// from the same environment that metrics are published to.
        /// </summary>
        public static string GetMetricsDeliverySystemGetMetricsTokenEndpoint(RegionEndpoint regionEndpoint, BuildType buildType)
        {
            if (buildType == BuildType.ALPHA || buildType == BuildType.LOCAL)
                return string.Format(MetricsDeliverySystemGetMetricsTokenEndpoint, "alpha");
            else if (buildType == BuildType.BETA)
                return string.Format(MetricsDeliverySystemGetMetricsTokenEndpoint, "beta");

            return string.Format(MetricsDeliverySystemGetMetricsTokenEndpoint,
                (regionEndpoint == RegionEndpoint.USEast1
                || regionEndpoint == RegionEndpoint.USWest2
                || regionEndpoint == RegionEndpoint.EUWest1
                || regionEndpoint == RegionEndpoint.APNortheast1
                || regionEndpoint == RegionEndpoint.APSoutheast1
                || regionEndpoint == RegionEndpoint.APSoutheast2)
                ? regionEndpoint.SystemName
                : RegionEndpoint.USWest2.SystemName);
        }
    }
}
