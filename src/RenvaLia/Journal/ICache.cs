namespace RenvaLia.Journal
{
    /// <summary>
    /// The entries that <see cref="DedupingJournal"/> remembers in order to drop repeated ones.
    /// </summary>
    public interface ICache<V>
    {
        int Size { get; }

        void Add(V v);

        bool Contains(V v);
    }

    public delegate ICache<Sync.JournalEntry> CacheFactory();
}
