using RenvaLia.Data.Exceptions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore; // EnsureCreatedMethod
using System; // IDisposable
using System.Data;
using System.IO;
using System.Linq;
using RenvaLia.FeatureManager;
using log4net;
using IxbeRex.Util;
using IxbeRex;

namespace RenvaLia.Data
{
    public static class DatabaseProviderFactory
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DatabaseProviderFactory));

        // Creates the writethrough metadata db provider using the default file path.
        public static IDatabaseProvider CreateMetadataDbProvider(IFeatureManager featureManager,
            TimeSpan connectionTtl, int poolSize)
        {
            string dataFile = System.IO.Path.Combine(Constants.CACHE_DATA_PATH, "WorkDrive.sqlite");
            string path = Constants.DB_FILE_PATH;
            if (File.Exists(dataFile) && !File.Exists(path))
                File.Copy(dataFile, path);

            return CreateMetadataDbProvider(path, featureManager, connectionTtl, poolSize);
        }

        internal static IDatabaseProvider CreateMetadataDbProvider(string dbPath, IFeatureManager featureManager,
            TimeSpan connectionTtl, int poolSize)
        {
            CreateOrUpdateDbSchema(dbPath);

            var connectionPool = new DatabaseConnectionPool(dbPath, connectionTtl, poolSize);
            return new DatabaseProvider(dbPath, featureManager, connectionPool);
        }

        // Creates the sqlite database journal db provider using the default file path
        public static ISqliteDatabaseProvider CreateJournalDbProvider()
        {
            return CreateJournalDbProvider(Constants.DB_FILE_PATH);
        }

        // Creates the sqlite database journal db provider using the specified file path.
        public static ISqliteDatabaseProvider CreateJournalDbProvider(string journalDbPath)
        {
            CreateOrUpdateDbSchema(journalDbPath);
            return new SqliteDatabaseProvider(journalDbPath);
        }

        // Runs setup code to create or update the dabase schema on the given DB.
        private static void CreateOrUpdateDbSchema(string dbPath)
        {
            using (DatabaseContext db = new DatabaseContext(dbPath))
            {
                db.Database.Migrate();

                // Apply to ensure sqlite is configured as we intend.
                ExecuteSqlCommand(db, "PRAGMA journal_mode = WAL;");
                ExecuteSqlCommand(db, "PRAGMA synchronous = FULL;");
                ExecuteSqlCommand(db, "PRAGMA journal_size_limit = 67108864;");
            }
        }

        private static void ExecuteSqlCommand(DatabaseContext db, string cmd)
        {
            db.Database.ExecuteSqlCommand(cmd);
        }

        // Attempts to see if the given exception is caused by the db file/journal being missing.
        // If the database file is missing the exception is rethrown with a specific message, s.t.
        // it can be ignored appropriately by any exception reporting.
        public static Optional<SqliteDatabaseFileNotFoundException> TransformDbExceptionIfNeeded(string dbPath, Exception e)
        {
            // SqliteException could have happened from missing write journal or DB file.
            // DbUpdateException is a wrapper of the underlying SqliteException.
            if (e is SqliteException || e is DbUpdateException)
            {
                FileInfo dbFileInfo = new FileInfo(dbPath);
                if (!dbFileInfo.Exists || dbFileInfo.Length <= 0)
                {
                    // Package and wrap with a non-ambiguous exception type for downstream callers to identify its
                    // source.
                    SqliteDatabaseFileNotFoundException wrapper = new SqliteDatabaseFileNotFoundException($"DB file not found: path='{dbPath}", e);
                    return Optional.Of(wrapper);
                }
            }
            return Optional.Empty<SqliteDatabaseFileNotFoundException>();
        }


        public static void TryReleaseConnection(SqliteConnection conn)
        {
            try
            {
                // Close the connection before disposing.  Dispose only closes it
                // if it is private to the driver.
                if (conn != null && conn.State != ConnectionState.Closed)
                    conn.Close();
            }
            catch (Exception e)
            {
                LOG.Warn("Failed to close Sqlite connection", e);
            }
            finally
            {
                conn?.Dispose();
            }
        }
    }

    // Represents a provider session with the SQLite journal database.
    public class SqliteDatabaseProvider : ISqliteDatabaseProvider
    {
        public string DatabasePath { get; private set; }

        // Only constructed by the factory.
        internal SqliteDatabaseProvider(string databasePath)
        {
            DatabasePath = databasePath;
        }

        public SqliteConnection OpenConnection()
        {
            SqliteConnection conn = new SqliteConnection("Data Source=\"" + DatabasePath + "\";");
            conn.Open();
            return conn;
        }
    }
}
