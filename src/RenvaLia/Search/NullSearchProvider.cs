using System.Collections.Generic;

namespace RenvaLia.Search
{
    /// <summary>
    /// Finds nothing: the search of a storage provider that cannot search.
    /// </summary>
    public class NullSearchProvider : ISearchProvider
    {
        public static readonly NullSearchProvider INSTANCE = new NullSearchProvider();

        public List<SearchFileMetadata> SearchFile(string query, LocationFilter locationFilter)
        {
            return new List<SearchFileMetadata>();
        }
    }
}
