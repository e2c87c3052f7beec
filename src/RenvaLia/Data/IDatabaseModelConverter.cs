/*
 * Creates a database entry from a key and a model, or updates an existing entry.
 */
namespace RenvaLia.Data
{
    public interface IDatabaseModelConverter<Model, DbKey, DbEntry>
    {
        DbEntry Create(DbKey key, Model model);

        void Update(DbEntry entry, Model model);
    }
}
