/*
 * Creates and caches one set of Cognito credentials for the configured region, plus a cached
 * ImmutableCredentials snapshot of them. All state is guarded by credentialsLock.
 * GenerateCredentials creates the credentials on first use and, when asked to regenerate, replaces
 * them no more than once per five minutes. Dispose clears both caches, so the next call builds
 * everything again.
 */
using System;
using Amazon;
using Amazon.CognitoIdentity;
using Amazon.Runtime;
using log4net;

namespace IxbeRex.DriveCredentialManager
{
    public class CredentialManager : IDisposable, ICredentialManager
    {
        private readonly object credentialsLock = new object();
        private CognitoBELLATIACredentials credentials;
        private ImmutableCredentials immutableCredentials = null;
        /// <summary>
        /// DateTime.MinValue lets the first regeneration request pass the five-minute check.
        /// </summary>
        private DateTime timeSinceLastRegenerateCreds = DateTime.MinValue;
        private readonly ILog LOG = LogManager.GetLogger(typeof(CredentialManager));
        /// <summary>
        /// Minimum gap between forced regenerations, so that several callers asking at nearly the
        /// same time trigger only one rebuild.
        /// </summary>
        private const short CALLER_REGEN_CREDS_OVERLAP_WINDOW_MIN_TIMESPAN_MINUTE = 5;

        /// <summary>
        /// Read each time credentials are created, so a change takes effect at the next creation,
        /// not on existing credentials.
        /// </summary>
        public RegionEndpoint CredentialManagerRegion { get; set; } = RegionEndpoint.USWest2;

        public CognitoBELLATIACredentials GetCognitoCredentials()
        {
            this.GenerateCredentials(false);
            return this.credentials;
        }

        /// <summary>
        /// Pass credentialsUpdated=true to take a new snapshot even when one is cached. Any failure
        /// clears the cached snapshot before rethrowing, so the next call starts over.
        /// </summary>
        public ImmutableCredentials GetImmutableCredentials(bool credentialsUpdated)
        {
            try
            {
                this.GenerateCredentials(false);
                lock (credentialsLock)
                {
                    if (immutableCredentials == null || credentialsUpdated)
                    {
                        // Taken after GenerateCredentials, so a snapshot cleared by a forced
                        // regeneration (through Dispose) is rebuilt here.
                        immutableCredentials = ((BELLATIACredentials)credentials).GetCredentials();
                        LOG.Info("New CognitoBELLATIACredentials were generated (ImmutableCredentials).");
                    }
                }
            }
            catch (Exception ex) {
                lock (credentialsLock) {
                    immutableCredentials = null;
                }
                LOG.Error("GetImmutableCredentials unexpected exception", ex);
                throw;
            }
            return immutableCredentials;
        }

        public CognitoBELLATIACredentials GenerateCredentials(bool regenerateCredentials = true)
        {
            lock (credentialsLock)
            {
                if (credentials != null) {
                    // Example: last rebuilt at 10:00; a regeneration request at 10:03 returns the
                    // existing credentials, one at 10:06 clears and disposes them and builds new
                    // ones. Without regeneration, existing credentials are always returned.
                    if (regenerateCredentials && timeSinceLastRegenerateCreds.AddMinutes(CALLER_REGEN_CREDS_OVERLAP_WINDOW_MIN_TIMESPAN_MINUTE) < DateTime.Now) {
                        credentials.ClearCredentials();
                        // Dispose takes credentialsLock again, which works because Monitor locks
                        // are re-entrant on the same thread; it also drops the cached snapshot.
                        Dispose();
                    }
                    else {
                        return credentials;
                    }
                }

                RegionEndpoint regionEndpoint = CredentialManagerRegion;
                try {
                    credentials = new CognitoBELLATIACredentials(GetIdentityPoolId(regionEndpoint), regionEndpoint);
                    // The timestamp is updated only after a successful creation.
                    timeSinceLastRegenerateCreds = DateTime.Now;
                    LOG.Info("New CognitoBELLATIACredentials were generated.");
                }
                catch (Exception e)
                {
                    LOG.Error(string.Format("Failed to generate CognitoIdentityPool credentials for region {0}.", regionEndpoint), e);
                    throw e;
                }
            }
            return credentials;
        }

        private string GetIdentityPoolId(RegionEndpoint regionEndpoint)
        {
            LOG.Info("Get identity pool id for region " + regionEndpoint.SystemName);
            // Builds that are neither PREVIEW nor PROD always use the development pool in
            // us-west-2, whatever the region.
            if (!Constants.BUILD_TYPE.Equals(BuildType.PREVIEW) && !Constants.BUILD_TYPE.Equals(BuildType.PROD))
            {
                return "us-west-2:<IDENTITY_POOL_ID_DEV>";
            }

            switch (regionEndpoint.SystemName)
            {
                case "us-west-2":
                    return "us-west-2:<IDENTITY_POOL_ID_US_WEST_2>";
                case "ap-northeast-1":
                    return "ap-northeast-1:<IDENTITY_POOL_ID_AP_NORTHEAST_1>";
                case "us-east-1":
                    return "us-east-1:<IDENTITY_POOL_ID_US_EAST_1>";
                case "eu-west-1":
                    return "eu-west-1:<IDENTITY_POOL_ID_EU_WEST_1>";
                case "ap-southeast-1":
                    return "ap-southeast-1:<IDENTITY_POOL_ID_AP_SOUTHEAST_1>";
                case "ap-southeast-2":
                    return "ap-southeast-2:<IDENTITY_POOL_ID_AP_SOUTHEAST_2>";
                // Unknown region names fall back to the us-west-2 pool.
                default:
                    return "us-west-2:<IDENTITY_POOL_ID_US_WEST_2>";
            }
        }

        public void Dispose()
        {
            lock (credentialsLock) {
                if (credentials != null) {
                    credentials.Dispose();
                    credentials = null;
                }

                if (immutableCredentials != null)
                {
                    immutableCredentials = null;
                }
            }
        }
    }
}
