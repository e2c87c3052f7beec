/*
 * Adds a salt and a metrics token with its expiry to the refresh response type, so the whole set
 * can be stored to disk and reloaded. Each constructor fills a different subset of these fields.
 */
using System;
using RenvaLia.StorageProvider.WorkDocs.Auth;

namespace RenvaLia.Models
{
    /// <summary>
    /// Used to persist <see cref="RefreshWithAuthCodeResponse"/> secrets
    /// to the disk.
    /// <remarks>This class extends <see cref="RefreshWithAuthCodeResponse"/> in 
    /// order to serialize/deserialize the refresh token. Note that 
    /// the <see cref="RefreshWithAuthCodeResponse"/> is readonly by default.</remarks>
    /// </summary>
    public class PersistedAuthSecrets : RefreshWithAuthCodeResponse
    {
        public string Salt { get; set; }

        /// <summary>
        /// The token that the metrics service takes, and when it expires.
        /// </summary>
        public string MetricsToken { get; set; }

        public DateTime MetricsTokenExpirationDateTime { get; set; }

        /// <summary>
        /// Metrics-only form: it sets the metrics token, its expiry and the salt, and leaves the
        /// user and the access and refresh tokens unassigned.
        /// </summary>
        public PersistedAuthSecrets(string metricsToken, DateTime metricsTokenExpirationDateTime, string salt)
        {
            MetricsToken = metricsToken;
            MetricsTokenExpirationDateTime = metricsTokenExpirationDateTime;
            Salt = salt;
        }

        /// <summary>
        /// Builds a new User from the id. The salt defaults to null and the metrics fields are left
        /// unassigned.
        /// </summary>
        public PersistedAuthSecrets(string userId, string refreshToken, string accessToken, DateTime accessTokenExpiry, string salt = null)
        {
            User = new RenvaLia.StorageProvider.WorkDocs.Auth.User(userId);
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            Salt = salt;
            ExpirationDateTime = accessTokenExpiry;
        }

        /// <summary>
        /// Copies all seven fields shown here, so the metrics token and its expiry survive the
        /// copy.
        /// </summary>
        public PersistedAuthSecrets(PersistedAuthSecrets persistedAuthSecrets)
        {
            User = persistedAuthSecrets.User;
            AccessToken = persistedAuthSecrets.AccessToken;
            RefreshToken = persistedAuthSecrets.RefreshToken;
            Salt = persistedAuthSecrets.Salt;
            ExpirationDateTime = persistedAuthSecrets.ExpirationDateTime;
            MetricsToken = persistedAuthSecrets.MetricsToken;
            MetricsTokenExpirationDateTime = persistedAuthSecrets.MetricsTokenExpirationDateTime;
        }

        /// <summary>
        /// Carries over the user and tokens from an auth-code refresh, with no salt and no metrics
        /// token.
        /// </summary>
        public PersistedAuthSecrets(RefreshWithAuthCodeResponse refreshResponse)
        {
            User = refreshResponse.User;
            AccessToken = refreshResponse.AccessToken;
            RefreshToken = refreshResponse.RefreshToken;
            Salt = null;
            ExpirationDateTime = refreshResponse.ExpirationDateTime;
        }


        /// <summary>
        /// A token-only refresh response supplies no user, so User is set to null explicitly, along
        /// with the salt.
        /// </summary>
        public PersistedAuthSecrets(RefreshResponse refreshResponse)
        {
            User = null;
            AccessToken = refreshResponse.AccessToken;
            RefreshToken = refreshResponse.RefreshToken;
            Salt = null;
            ExpirationDateTime = refreshResponse.ExpirationDateTime;
        }
    }
}
