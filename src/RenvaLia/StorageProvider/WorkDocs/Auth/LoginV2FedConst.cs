/*
 * Builds per-organization strings for federated sign-in. The expected OAuth page URL puts the
 * organization name in the host's first label. The storage keys for the access token, refresh
 * token and expiry are formed by prefixing the organization name.
 */
using System;

namespace RenvaLia.StorageProvider.WorkDocs.Auth
{
    public static class LoginV2FedConst
    {
        private const string EXPECTED_URL_FORMAT = "https://{0}.awsapps.com/workdocs/oauth2.html?load_user_info=true";

        public static string GetExpectedUrl(string organizationName)
        {
            return String.Format(EXPECTED_URL_FORMAT, organizationName);
        }

        public static string GetAccessTokenKey(string organizationName)
        {
            // For "acme" this returns "acme.workdocs_federated_token".
            return organizationName + ".workdocs_federated_token";
        }

        public static string GetRefreshTokenKey(string organizationName)
        {
            return organizationName + ".workdocs_federated_refresh_token";
        }

        public static string GetTokenExpiryKey(string organizationName)
        {
            return organizationName + ".workdocs_federated_token_expiration_iso";
        }
    }
}
