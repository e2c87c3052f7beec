namespace RenvaLia.Search
{
    /// <summary>
    /// Searches the user's documents.
    /// </summary>
    public interface ISearchProvider
    {
    }
}
