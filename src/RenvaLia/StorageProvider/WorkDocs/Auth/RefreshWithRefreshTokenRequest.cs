using Newtonsoft.Json;
namespace RenvaLia.StorageProvider.WorkDocs.Auth
{
    /// <summary>
    /// Model for use with
    /// WorkDocsApiClient.RefreshWithRefreshToken(refreshRequest)
    /// 
    /// Serializes to:
    /// { "RefreshToken" : "ReplaceWithRefreshToken" }
    /// </summary>
    public class RefreshWithRefreshTokenRequest
    {
        /// <summary>
        /// The key "RefreshToken" matches the field name read back in RefreshResponse.
        /// </summary>
        [JsonProperty(PropertyName = "RefreshToken")]
        public string RefreshToken { get; set; }
    }
}
