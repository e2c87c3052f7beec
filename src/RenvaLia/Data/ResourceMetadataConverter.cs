using RenvaLia.Cache.Model;
using RenvaLia.Data.Models; // ResourceMetadataDb
using System; // ArgumentException
using System.Collections.Generic; // IEnumerable

namespace RenvaLia.Data
{
    // This class contains functions to convert between ResourceMetadata cache entries and ResourceMetadataDb DB entries.
    public class ResourceMetadataConverter : IDatabaseModelConverter<ResourceMetadata, string, ResourceMetadataDb>
    {
        // Singleton instance
        public static ResourceMetadataConverter Instance = new ResourceMetadataConverter();

        /// <summary>
        /// Private so the shared Instance is the way to get a converter; the class holds no state,
        /// so one instance can serve every caller.
        /// </summary>
        private ResourceMetadataConverter()
        {
        }

        // Returns a DB Entry for the given key and model.
        public ResourceMetadataDb Create(string key, ResourceMetadata model)
        {
            return new ResourceMetadataDb(key, model);
        }

        // Updates the given entry's metadata.
        public void Update(ResourceMetadataDb entry, ResourceMetadata model)
        {
            // Changes the existing entry in place; the key is not passed, so the entry keeps the
            // key it was created with.
            entry.UpdateMetadata(model);
        }
    }
}
