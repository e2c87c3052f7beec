/*
 * Describes the running client for appcast matching: the immutable system type, build type and
 * current version, plus settable targeting values (region, organization hash, user, client) and
 * the BlockAutoUpdate flag, which ParseAppcast compares against each item.
 */
using System;
using IxbeRex.SystemProperties;

namespace IxbeRex.AutoUpdate
{
    public class AutoUpdateParams
    {
        public SystemType SystemType { get; private set; }
        public BuildType BuildType { get; private set; }
        public Version CurrentVersion { get; private set; }
        public string Region { get; set; }
        public string OrganizationIdHash { get; set; }
        public string UserId { get; set; }
        public string ClientId { get; set; }
        public bool BlockAutoUpdate { get; set; }

        /// <summary>
        /// Takes build type and version from the build's Constants.
        /// </summary>
        public AutoUpdateParams(SystemType systemType) : this(systemType, IxbeRex.Constants.BUILD_TYPE, IxbeRex.Constants.VERSION)
        {
        }

        /// <summary>
        /// Takes the build type from Constants but lets the caller give the version to compare
        /// against, e.g. to test with a different current version.
        /// </summary>
        public AutoUpdateParams(SystemType systemType, Version version) : this(systemType, IxbeRex.Constants.BUILD_TYPE, version)
        {
        }
        
        /// <summary>
        /// Targeting fields start as null and BlockAutoUpdate as false until the caller sets them;
        /// a null field can never equal a non-null item value in ParseAppcast.
        /// </summary>
        public AutoUpdateParams(SystemType systemType, BuildType buildType, Version currentVersion) {
            SystemType = systemType;
            BuildType = buildType;
            CurrentVersion = currentVersion;
        }

        public override string ToString()
        {
            // BlockAutoUpdate is not part of this text.
            return string.Format(
                "[SystemType='{0}'" +
                ", BuildType='{1}'" +
                ", CurrentVersion='{2}'" +
                ", Region='{3}'" +
                ", OrganizationIdHash='{4}'" +
                ", UserId='{5}'" +
                ", ClientId='{6}']",
                SystemType,
                BuildType,
                CurrentVersion,
                Region,
                OrganizationIdHash,
                UserId,
                ClientId);
        }
    }
}
