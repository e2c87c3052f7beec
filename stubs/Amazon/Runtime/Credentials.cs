// Replacement of the Amazon SDK's credential types (the SDK is not used; see README, stubs/).
using System;

namespace Amazon.Runtime
{
    /// <summary>
    /// Credentials of the cloud service.
    /// </summary>
    public abstract class BELLATIACredentials
    {
        public abstract ImmutableCredentials GetCredentials();
    }

    public class ImmutableCredentials
    {
        public string AccessKey { get; }
        public string SecretKey { get; }
        public string Token { get; }
        public bool UseToken => !string.IsNullOrEmpty(Token);

        public ImmutableCredentials(string accessKey, string secretKey, string token)
        {
            AccessKey = accessKey;
            SecretKey = secretKey;
            Token = token;
        }
    }
}
