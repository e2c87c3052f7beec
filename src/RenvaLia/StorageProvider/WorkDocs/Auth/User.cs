using Newtonsoft.Json;

namespace RenvaLia.StorageProvider.WorkDocs.Auth
{
    /// <summary>
    /// The user of a <see cref="RefreshWithAuthCodeResponse"/>.
    /// </summary>
    public class User
    {
        [JsonProperty(PropertyName = "Id")]
        public string Id { get; set; }

        public User(string id)
        {
            Id = id;
        }
    }
}
