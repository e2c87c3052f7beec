/*
 * Holds a signed-in user's region, optional organization name and id. It also lets callers
 * invalidate that user's access token or refresh token through actions supplied at construction.
 */
using IxbeRex.Util;
using Amazon;
using System.Runtime.Serialization;

namespace IxbeRex.User
{
    [DataContract]
    public class UserInfo
    {
        /// <summary>
        /// The region is kept as its system name so that it serializes as a plain string. Region
        /// turns it back into a RegionEndpoint on each read.
        /// </summary>
        [DataMember]
        private string _region;
        public string RegionSystemName { 
            get
            {
                return _region;
            }
        }

        [DataMember]
        public readonly Optional<string> OrganizationName;

        [DataMember]
        public readonly string Id;

        /// <summary>
        /// These are not data members, so they are not part of the serialized form and are set only
        /// by the constructor.
        /// </summary>
        private readonly System.Action InvalidateAccessTokenAction;
        private readonly System.Action InvalidateRefreshTokenAction;

        public RegionEndpoint Region
        {
            get {
                return RegionEndpoint.GetBySystemName(_region); 
            }
            set { _region =  value.SystemName; } 
        }

        public UserInfo(RegionEndpoint region, Optional<string> organizationName, string id, System.Action invalidateAccessToken,
            System.Action invalidateRefreshToken)
        {
            this.Region = region;
            OrganizationName = organizationName;
            Id = id;
            InvalidateAccessTokenAction = invalidateAccessToken;
            InvalidateRefreshTokenAction = invalidateRefreshToken;
        }

        public void InvalidateAccessToken()
        {
            InvalidateAccessTokenAction();
        }

        public void InvalidateRefreshToken()
        {
            InvalidateRefreshTokenAction();
        }
    }
}
