using Amazon;
using Amazon.CognitoIdentity;
using Amazon.Runtime;

namespace IxbeRex.DriveCredentialManager
{
    /// <summary>
    /// GenerateCredentials defaults to regenerating, so a call with no argument refreshes the
    /// cached credentials instead of reusing them. ImmutableCredentials is the SDK's fixed snapshot
    /// of key, secret and token, so a copy already held does not pick up later refreshes.
    /// </summary>
    public interface ICredentialManager
    {
        /// <summary>
        /// Gets the cached cognito credentials.
        /// </summary>
        CognitoBELLATIACredentials GetCognitoCredentials();

        /// <summary>
        /// Returns Immutable credentials.
        /// </summary>
        /// <param name="credentialsUpdated">
        /// If true, indicates credentials are regenerated.
        /// </param>
        ImmutableCredentials GetImmutableCredentials(bool credentialsUpdated);

        /// <summary>
        /// Generates Credentials which are cached.
        /// </summary>
        /// <param name="regenerateCredentials">
        /// Whether we can force a refresh and regenerate the cached creds.
        /// </param>
        CognitoBELLATIACredentials GenerateCredentials(bool regenerateCredentials = true);

        /// <summary>
        /// Gets or sets the region endpoint.
        /// </summary>
        RegionEndpoint CredentialManagerRegion { get; set; }
    }
}
