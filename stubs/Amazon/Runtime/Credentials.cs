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

namespace Amazon.Runtime
{
    /// <summary>
    /// An access key and its secret.
    /// </summary>
    public class BasicBELLATIACredentials : BELLATIACredentials
    {
        private readonly ImmutableCredentials credentials;

        public BasicBELLATIACredentials(string accessKey, string secretKey)
        {
            credentials = new ImmutableCredentials(accessKey, secretKey, null);
        }

        public override ImmutableCredentials GetCredentials()
        {
            return credentials;
        }
    }

    /// <summary>
    /// An access key, its secret and the session token they were handed out with.
    /// </summary>
    public class SessionBELLATIACredentials : BELLATIACredentials
    {
        private readonly ImmutableCredentials credentials;

        public SessionBELLATIACredentials(string accessKey, string secretKey, string token)
        {
            credentials = new ImmutableCredentials(accessKey, secretKey, token);
        }

        public override ImmutableCredentials GetCredentials()
        {
            return credentials;
        }
    }
}

namespace Amazon.Runtime
{
    /// <summary>
    /// No credentials: the calls are authorized otherwise, by a token they carry.
    /// </summary>
    public class AnonymousBELLATIACredentials : BELLATIACredentials
    {
        public override ImmutableCredentials GetCredentials()
        {
            return null;
        }
    }
}
