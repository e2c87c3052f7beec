using Newtonsoft.Json;
namespace RenvaLia.StorageProvider.WorkDocs.Auth
{
    /// <summary>
    /// Model for use with
    /// WorkDocsApiClient.RefreshWithAuthCode(refreshRequest)
    /// 
    /// Serializes to:
    /// { "Code" : "ReplaceWithAuthCode" }
    /// </summary>
    public class RefreshWithAuthCodeRequest
    {
        /// <summary>
        /// Authentication Code.
        /// </summary>
        [JsonProperty(PropertyName = "Code")]
        public string Code { get; set; }
    }
}
