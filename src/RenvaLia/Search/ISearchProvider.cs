using System.Collections.Generic;

namespace RenvaLia.Search
{
    /// <summary>
    /// Searches the user's documents.
    /// </summary>
    public interface ISearchProvider
    {
        /// <returns>the documents whose name matches the query, in the location given</returns>
        List<SearchFileMetadata> SearchFile(string query, LocationFilter locationFilter);
    }
}
