using System.Threading.Tasks;
using RenvaLia.Discovery;
using RenvaLia.S3.Auth;
using IxbeRex.Util;

namespace RenvaLia.StorageProvider.WorkDocs.Auth
{
    /// <summary>
    /// Hands out the access token that the WorkDocs calls carry.
    /// </summary>
    public interface IAccessTokenProvider
    {
        Task<string> GetAccessTokenAsync();

        /// <summary>
        /// Drops the current token, so that the next one is fetched anew.
        /// </summary>
        void Invalidate();
    }

    /// <summary>
    /// Signs the user in to the organization and hands out the authorization code of the sign-in.
    /// </summary>
    public interface IAuthCodeProvider
    {
        bool IsSsoProvider();

        Optional<string> AcquireAuthToken(OrganizationInfo info);

        void Dismiss();
    }

    /// <summary>
    /// Signs the user in to the organization and hands out the tokens of the sign-in.
    /// </summary>
    public interface IRefreshTokenProvider
    {
        Optional<RefreshWithAuthCodeResponse> AcquireRefreshToken(OrganizationInfo info);

        void Dismiss();
    }

    /// <summary>
    /// Tells which organization (site) the drive signs in to.
    /// </summary>
    public interface IOrganizationInfoProvider
    {
        Task<OrganizationInfo> GetOrganizationInfoAsync();

        Task<S3CredentialInfo> GetS3InfoAsync();
    }

    public enum AuthMethod
    {
        LoginV2
    }
}

namespace RenvaLia.Discovery
{
    public interface IDiscoveryClient
    {
        OrganizationInfo GetOrganizationInfo(string organizationName);

        RegistrationInfo GetRegistrationInfo(string registrationCode);
    }
}
