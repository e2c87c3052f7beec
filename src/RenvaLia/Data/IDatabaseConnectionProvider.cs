/*
 * Declares opening a SqliteConnection and a Release call on the provider.
 */
using Microsoft.Data.Sqlite;

namespace RenvaLia.Data
{
    public interface IDatabaseConnectionProvider
    {
        SqliteConnection OpenConnection();

        void Release();
    }
}
