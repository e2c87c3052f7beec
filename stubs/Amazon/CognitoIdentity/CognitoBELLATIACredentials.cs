// Stand-in for the Cognito identity sign-in service (see README, stubs/): it hands out locally made
// credentials for the identity pool, which no real service accepts.
using System;
using Amazon.Runtime;

namespace Amazon.CognitoIdentity
{
    public class CognitoBELLATIACredentials : BELLATIACredentials, IDisposable
    {
        private readonly string identityPoolId;
        private readonly RegionEndpoint region;
        private ImmutableCredentials credentials;

        public CognitoBELLATIACredentials(string identityPoolId, RegionEndpoint region)
        {
            this.identityPoolId = identityPoolId;
            this.region = region;
        }

        public override ImmutableCredentials GetCredentials()
        {
            lock (this)
            {
                if (credentials == null)
                {
                    credentials = new ImmutableCredentials(region.SystemName + ":" + identityPoolId,
                        Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
                }
                return credentials;
            }
        }

        public void ClearCredentials()
        {
            lock (this)
            {
                credentials = null;
            }
        }

        public void Dispose()
        {
            ClearCredentials();
        }
    }
}
