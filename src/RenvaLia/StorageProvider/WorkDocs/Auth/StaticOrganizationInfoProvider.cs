/*
 * Supplies organization info for one site, fetched through the discovery client, and S3 credential
 * info. Each is held in a CachedEntity with a TimeSpan.MaxValue lifetime and returned as a Task.
 */
using System;
using System.Threading.Tasks;
using RenvaLia.Discovery;
using RenvaLia.S3.Auth;
using IxbeRex.Util;

namespace RenvaLia.StorageProvider.WorkDocs.Auth
{
    public class StaticOrganizationInfoProvider : IOrganizationInfoProvider
    {
        private readonly CachedEntity<Task<OrganizationInfo>> orgInfo;
        private readonly CachedEntity<Task<S3CredentialInfo>> credInfo;

        public StaticOrganizationInfoProvider(String siteId, IDiscoveryClient discoveryClient)
        {
            // The discovery call runs synchronously inside the factory. Task.FromResult only wraps
            // the result, so an exception escapes the factory instead of becoming a faulted task.
            orgInfo = new CachedEntity<Task<OrganizationInfo>>(TimeSpan.MaxValue, prev => Task.FromResult(discoveryClient.GetOrganizationInfo(siteId)));
            credInfo = new CachedEntity<Task<S3CredentialInfo>>(TimeSpan.MaxValue, prev => Task.FromResult(S3CredentialInfo.GetCredentialInfo("bucketname")));
        }

        public Task<OrganizationInfo> GetOrganizationInfoAsync()
        {
            return orgInfo.Value;
        }

        public Task<S3CredentialInfo> GetS3InfoAsync()
        {
            return credInfo.Value;
        }
    }
}
