using System;
using IxbeRex.Util;

namespace RenvaLia.Search
{
    /// <summary>
    /// Where a search looks.
    /// </summary>
    public enum LocationFilter
    {
        ALL,
        MY_FILES
    }

    /// <summary>
    /// A document found by a search. Its path on the drive is looked up when first read.
    /// </summary>
    public class SearchFileMetadata
    {
        private readonly Lazy<string> path;

        public string Path => path.Value;
        public readonly string Name;
        public readonly DateTime LastUpdatedDate;
        public readonly long Size;
        public readonly Optional<string> Owner;

        public SearchFileMetadata(Func<string> pathProvider, string name, DateTime lastUpdatedDate, long size,
            Optional<string> owner)
        {
            path = new Lazy<string>(pathProvider);
            Name = name;
            LastUpdatedDate = lastUpdatedDate;
            Size = size;
            Owner = owner;
        }
    }
}
