using System;
using Newtonsoft.Json;

namespace RenvaLia.StorageProvider.WorkDocs.Auth
{
    /// <summary>
    /// Model for use with
    /// WorkDocsApiClient.RefreshWithRefreshToken(refreshRequest)
    /// 
    /// Deserializes a JSON that looks like:         
    /// {
    ///     "AccessToken" : "ReplaceWithAccessToken",
    ///     "ExpirationDateTime" : "2017-02-10T00:19:06.284Z",
    ///     "RefreshToken" : "ReplaceWithRefreshToken"
    /// }
    /// </summary>
    public class RefreshResponse
    {
        /// <summary>
        /// Access Token.
        /// </summary>
        [JsonProperty(PropertyName = "AccessToken")]
        public string AccessToken { get; set; }

        /// <summary>
        /// Refresh Token.
        /// </summary>
        [JsonProperty(PropertyName = "RefreshToken")]
        public string RefreshToken { get; set; }

        /// <summary>
        /// Expiry Date-Time of the Access Token.
        /// </summary>
        [JsonProperty(PropertyName = "ExpirationDateTime")]
        public DateTime ExpirationDateTime { get; set; }
    }
}
