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

        public PersistedAuthSecrets(string userId, string refreshToken, string accessToken, DateTime accessTokenExpiry, string salt = null)
        {
            User = new RenvaLia.StorageProvider.WorkDocs.Auth.User(userId);
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            Salt = salt;
            ExpirationDateTime = accessTokenExpiry;
        }

        public PersistedAuthSecrets(PersistedAuthSecrets persistedAuthSecrets)
        {
            User = persistedAuthSecrets.User;
            AccessToken = persistedAuthSecrets.AccessToken;
            RefreshToken = persistedAuthSecrets.RefreshToken;
            Salt = persistedAuthSecrets.Salt;
            ExpirationDateTime = persistedAuthSecrets.ExpirationDateTime;
        }

        public PersistedAuthSecrets(RefreshWithAuthCodeResponse refreshResponse)
        {
            User = refreshResponse.User;
            AccessToken = refreshResponse.AccessToken;
            RefreshToken = refreshResponse.RefreshToken;
            Salt = null;
            ExpirationDateTime = refreshResponse.ExpirationDateTime;
        }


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
