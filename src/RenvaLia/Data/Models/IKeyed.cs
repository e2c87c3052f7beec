namespace RenvaLia.Data.Models
{
    /// <summary>
    /// A database entity known by its key.
    /// </summary>
    public interface IKeyed<K>
    {
        K Key { get; }
    }
}
