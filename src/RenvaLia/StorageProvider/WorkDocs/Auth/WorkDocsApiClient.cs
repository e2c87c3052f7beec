using System;
using IxbeRex.Util;

namespace RenvaLia.StorageProvider.WorkDocs.Auth
{
    /// <summary>
    /// The client of the WorkDocs token service: exchanges an authorization code or a refresh token for tokens.
    /// </summary>
    public class WorkDocsApiClient : IAuthClient
    {
        private const string AUTHENTICATION_PATH = "/gb/api/v1/authentication/";

        private readonly string authenticationUrl;
        private readonly string userAgent;

        /// <param name="serviceUrl">the WorkDocs service's URL, such as https://zocalo.us-west-2.amazonaws.com</param>
        public WorkDocsApiClient(string serviceUrl, string userAgent)
        {
            authenticationUrl = serviceUrl.TrimEnd('/') + AUTHENTICATION_PATH;
            this.userAgent = userAgent;
        }

        public RefreshWithAuthCodeResponse RefreshWithAuthCode(string authCode)
        {
            return RequestHelper.Call<RefreshWithAuthCodeResponse>(RequestHelper.BuildRequest(
                new Uri(authenticationUrl + "token"), "POST", userAgent, new RefreshWithAuthCodeRequest { Code = authCode }, null));
        }

        public RefreshResponse RefreshWithRefreshToken(string refreshToken)
        {
            return RequestHelper.Call<RefreshResponse>(RequestHelper.BuildRequest(
                new Uri(authenticationUrl + "refresh"), "POST", userAgent,
                new RefreshWithRefreshTokenRequest { RefreshToken = refreshToken }, null));
        }

        public void RevokeAccessToken(string accessToken)
        {
            RequestHelper.Call<object>(RequestHelper.BuildRequest(
                new Uri(authenticationUrl + "revoke"), "POST", userAgent, new object(), accessToken));
        }
    }
}
