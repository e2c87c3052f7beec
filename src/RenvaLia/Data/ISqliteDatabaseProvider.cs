using Microsoft.Data.Sqlite;

namespace RenvaLia.Data
{
    /// <summary>
    /// Opens plain SQLite connections to a database file.
    /// </summary>
    public interface ISqliteDatabaseProvider
    {
        string DatabasePath { get; }

        SqliteConnection OpenConnection();
    }
}
