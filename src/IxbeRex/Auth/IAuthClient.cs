namespace IxbeRex.Auth
{
    /// <summary>
    /// Tokens come from two flows, an authorization code or a refresh token, and each has its own
    /// response type.
    /// </summary>
    public interface IAuthClient
    {
        /// <summary>
        /// Invoke refresh with authorization code.
        /// </summary>
        RefreshWithAuthCodeResponse RefreshWithAuthCode(string authCode);

        /// <summary>
        /// Invoke refresh with refresh token.
        /// </summary>
        RefreshResponse RefreshWithRefreshToken(string refreshToken);

        /// <summary>
        /// Invokes Drive Backend to revoke access token.
        /// </summary>
        void RevokeAccessToken(string accessToken);

        /// <summary>
        /// Gets the SSO Identity provider for a site
        /// </summary>
        string GetUserIdentityProvider(string sitename);
    }
}
