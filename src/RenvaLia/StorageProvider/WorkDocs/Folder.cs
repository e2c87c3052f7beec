using System.Collections.Generic;
using Amazon.WorkDocs.Model;
using Newtonsoft.Json;

namespace RenvaLia.StorageProvider.WorkDocs
{
    /// <summary>
    /// This class is automatically serialized and deserialized to Json
    /// Do not change
    /// </summary>
    public class Folder {

        /// <summary>
        /// The explicit key keeps the Json format the same even if this property is renamed.
        /// </summary>
        [JsonProperty(PropertyName = "Folders")]
        public List<FolderMetadata> Folders { get; set; }

        [JsonProperty(PropertyName = "Documents")]
        public List<DocumentMetadata> Documents { get; set; }
    }
}
