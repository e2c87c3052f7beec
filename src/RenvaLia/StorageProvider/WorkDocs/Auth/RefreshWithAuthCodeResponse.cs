using Newtonsoft.Json;

namespace RenvaLia.StorageProvider.WorkDocs.Auth
{
    /// <summary>
    /// Model for use with
    /// WorkDocsApiClient.RefreshWithAuthCode(refreshRequest)
    /// 
    /// Deserializes a JSON that looks like:
    /// {
    ///     "AccessToken" : "ReplaceWithAccessToken",
    ///     "ExpirationDateTime" : "2017-02-10T00:19:06.284Z",
    ///     "RefreshToken" : "ReplaceWithRefreshToken",
    ///     "User" : {
    ///         "Id" : "ReplaceWithUserId",
    ///         "Name" : "ReplaceWithUserName"
    ///     }
    /// }
    /// </summary>
    public class RefreshWithAuthCodeResponse : RefreshResponse
    {
        /// <summary>
        /// Adds the "User" object to the token fields inherited from RefreshResponse; it stays null
        /// when the JSON has no "User".
        /// </summary>
        [JsonProperty(PropertyName = "User")]
        public User User { get; set; }
    }
}
