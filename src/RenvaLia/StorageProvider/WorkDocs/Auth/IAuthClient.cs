/*
 * Token operations: exchange an auth code, refresh with a refresh token, and revoke an access
 * token.
 */
namespace RenvaLia.StorageProvider.WorkDocs.Auth
{
    public interface IAuthClient
    {
        RefreshWithAuthCodeResponse RefreshWithAuthCode(string authCode);

        RefreshResponse RefreshWithRefreshToken(string refreshToken);

        void RevokeAccessToken(string accessToken);
    }
}
