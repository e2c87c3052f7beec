// Replacement of the Amazon SDK's RegionEndpoint (the SDK is not used; see README, stubs/).
using System.Collections.Concurrent;

namespace Amazon
{
    /// <summary>
    /// A region of the cloud service, known by its system name. One instance per system name.
    /// </summary>
    public class RegionEndpoint
    {
        private static readonly ConcurrentDictionary<string, RegionEndpoint> BY_SYSTEM_NAME =
            new ConcurrentDictionary<string, RegionEndpoint>();

        public static readonly RegionEndpoint USEast1 = GetBySystemName("us-east-1");
        public static readonly RegionEndpoint USWest2 = GetBySystemName("us-west-2");
        public static readonly RegionEndpoint EUWest1 = GetBySystemName("eu-west-1");
        public static readonly RegionEndpoint APNortheast1 = GetBySystemName("ap-northeast-1");
        public static readonly RegionEndpoint APSoutheast1 = GetBySystemName("ap-southeast-1");
        public static readonly RegionEndpoint APSoutheast2 = GetBySystemName("ap-southeast-2");
        public static readonly RegionEndpoint EUCentral1 = GetBySystemName("eu-central-1");
        public static readonly RegionEndpoint USGovCloudWest1 = GetBySystemName("us-gov-west-1");

        public string SystemName { get; }

        private RegionEndpoint(string systemName)
        {
            SystemName = systemName;
        }

        public static RegionEndpoint GetBySystemName(string systemName)
        {
            return BY_SYSTEM_NAME.GetOrAdd(systemName, name => new RegionEndpoint(name));
        }

        public override string ToString()
        {
            return SystemName;
        }
    }
}
