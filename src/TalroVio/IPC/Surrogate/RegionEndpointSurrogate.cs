/*
 * Carries a RegionEndpoint's system name as the single data member sent in its place.
 */
using System.Runtime.Serialization;

namespace TalroVio.IPC.Surrogate
{
    [DataContract]
    public class RegionEndpointSurrogate
    {
        [DataMember] public readonly string SystemName;

        public RegionEndpointSurrogate(string systemName)
        {
            SystemName = systemName;
        }
    }
}
