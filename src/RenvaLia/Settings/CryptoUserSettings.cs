using RenvaLia.Models;
using RenvaLia.StorageProvider.WorkDocs.Auth;
using IxbeRex.Settings;
using log4net;
using System;
using System.Security;
using System.Text;

namespace RenvaLia.Settings
{
    public class CryptoUserSettings : IUserSecrets
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(CryptoUserSettings));

        private ICrypto crypto;

        /// <summary>
        /// Currently authenticated userId.
        /// </summary>
        private string UserId {
            get
            {
                return AppSettings.UserId;
            }
            set
            {
                AppSettings.UserId = value;
            }
        }

        /// <summary>
        /// Gets a previously encrypted refresh token from app settings
        /// and decrypts using crypto service. The salt used to decrypt
        /// the encrypted refresh token is also from app settings.
        /// 
        /// Setting the value will re-encrypt the refresk token
        /// and set it to app settings
        /// </summary>
        private string RefreshToken {
            get
            {
                string encryptedRefreshToken = AppSettings.RefreshToken;
                SecureString secureRefreshToken = crypto.DecryptString(encryptedRefreshToken, Encoding.Unicode.GetBytes(Salt));
                string refreshToken = crypto.ToInsecureString(secureRefreshToken);
                return refreshToken;
            }
            set
            {
                AppSettings.RefreshToken = (!string.IsNullOrEmpty(value)) ?
                    crypto.EncryptString(crypto.ToSecureString(value), Encoding.Unicode.GetBytes(Salt))
                    : "";
            }
        }

        /// <summary>
        /// Gets a previously encrypted access token from app settings
        /// and decrypts using crypto service. The salt used to decrypt
        /// the encrypted access token is also from app settings.
        /// 
        /// Setting the value will re-encrypt the access token
        /// and set it to app settings
        /// </summary>
        private string AccessToken {
            get
            {
                string encryptedAccessToken = AppSettings.AccessToken;
                SecureString secureAccessToken = crypto.DecryptString(encryptedAccessToken, Encoding.Unicode.GetBytes(Salt));
                string accessToken = crypto.ToInsecureString(secureAccessToken);
                return accessToken;
            }
            set
            {
                AppSettings.AccessToken = (!string.IsNullOrEmpty(value)) ?
                    crypto.EncryptString(crypto.ToSecureString(value), Encoding.Unicode.GetBytes(Salt))
                    : "";
            }
        }

        /// <summary>
        /// Stores the encryption key from app settings.
        /// </summary>
        private string Salt {
            get
            {
                return AppSettings.Salt;
            }
            set
            {
                AppSettings.Salt = value;
            }
        }

        /// <summary>
        /// Access Token Expiry date.
        /// </summary>
        private DateTime AccessTokenExpiry {
            get
            {
                return AppSettings.AccessTokenExpiry;
            }
            set
            {
                AppSettings.AccessTokenExpiry = value;
            }
        }

        public CryptoUserSettings() : this(new Crypto())
        {
        }

        public CryptoUserSettings(ICrypto crypto)
        {
            this.crypto = crypto;
        }

        /// <summary>
        /// Resets the auth secrets. This cleans up all the secrets that the 
        /// auth client stores in app settings.
        /// </summary>
        public virtual void ResetAuthSecrets()
        {
            PersistAuthSecrets(new PersistedAuthSecrets(UserId, "", "", DateTime.MinValue, null));
        }

        /// <summary>
        /// Persist any new auth tokens into the secret persistence.
        /// This persists the following: 
        /// - refresh token after encrypting : UserSecrets.RefreshToken
        /// - access token after encrypting : UserSecrets.AccessToken
        /// - userId : UserSecrets.UserId
        /// - access token's expiry date : UserSecrets.AccessTokenExpiry 
        /// - A random generated salt which serves as the encryption key : UserSecrets.Salt
        /// 
        /// Returns the persisted auth secrets. Returns null if they are already persisted.
        /// This method does NOT encrypt userId or any expiries. It just deals with the raw values.
        /// </summary>
        public virtual PersistedAuthSecrets PersistAuthSecrets(PersistedAuthSecrets persistingAuthSecrets)
        {
            if (persistingAuthSecrets == null)
            {
                throw new ArgumentNullException("Cannot persist PersistedAuthSecrets with null value.");
            }

            if (persistingAuthSecrets.MetricsToken != null)
            {
                AppSettings.MetricsToken = persistingAuthSecrets.MetricsToken;
                AppSettings.MetricsTokenExpirationDateTime = persistingAuthSecrets.MetricsTokenExpirationDateTime;
                if (persistingAuthSecrets.User == null && persistingAuthSecrets.AccessToken == null)
                {
                    // Only the metrics token
                    return new PersistedAuthSecrets(persistingAuthSecrets);
                }
            }

            if (persistingAuthSecrets.RefreshToken == RefreshToken &&
                persistingAuthSecrets.AccessToken == AccessToken &&
                (persistingAuthSecrets.User?.Id ?? UserId) == UserId &&
                persistingAuthSecrets.ExpirationDateTime == AccessTokenExpiry)
            {
                return null;
            }

            if (!string.IsNullOrEmpty(persistingAuthSecrets.RefreshToken) || !string.IsNullOrEmpty(persistingAuthSecrets.AccessToken))
            {
                Salt = crypto.GetRandomString();
            }
            else
            {
                Salt = "";
            }

            RefreshToken = persistingAuthSecrets.RefreshToken; // This will encrypt using the above random Salt
            AccessToken = persistingAuthSecrets.AccessToken; // This will encrypt using the above random Salt
            UserId = persistingAuthSecrets.User?.Id ?? UserId;
            AccessTokenExpiry = persistingAuthSecrets.ExpirationDateTime;

            return new PersistedAuthSecrets(persistingAuthSecrets) { Salt = Salt };
        }

        /// <summary>
        /// Gets all the auth secrets from the app settings. This method also performs
        /// decryption of the encrypted values using the salt.
        /// 
        /// Method returns null if not all values are present in AppSettings. 
        /// </summary>
        public virtual PersistedAuthSecrets FetchAuthSecrets()
        {
            PersistedAuthSecrets persistedAuthSecrets = null;

            if (!string.IsNullOrEmpty(UserId) &&
                !string.IsNullOrEmpty(RefreshToken) &&
                !string.IsNullOrEmpty(AccessToken) &&
                !string.IsNullOrEmpty(Salt))
            {
                persistedAuthSecrets = new PersistedAuthSecrets(UserId, RefreshToken, AccessToken, AccessTokenExpiry, Salt);
            }

            return persistedAuthSecrets;
        }

        /// <summary>
        /// Gets the auth secrets with the metrics token, or only the metrics token when no user is signed in.
        /// Returns null when neither is present.
        /// </summary>
        public virtual PersistedAuthSecrets FetchMetricSecrets()
        {
            PersistedAuthSecrets persistedAuthSecrets = FetchAuthSecrets();
            if (persistedAuthSecrets == null)
            {
                return string.IsNullOrEmpty(AppSettings.MetricsToken)
                    ? null
                    : new PersistedAuthSecrets(AppSettings.MetricsToken, AppSettings.MetricsTokenExpirationDateTime, Salt);
            }
            persistedAuthSecrets.MetricsToken = AppSettings.MetricsToken;
            persistedAuthSecrets.MetricsTokenExpirationDateTime = AppSettings.MetricsTokenExpirationDateTime;
            return persistedAuthSecrets;
        }
    }
}
