/*
 * Stores journal entries as JSON rows in an SQLite table and returns them in ascending Id order,
 * where Id is each entry's MessageId. Writes use one lazily opened connection under their own
 * lock. Reads, emptiness checks and the deletes triggered by completing an entry share a second
 * connection under a separate lock, so adding entries need not wait for a read to finish. Each
 * entry returned by GetAllEntries carries a completion callback that deletes its row and then
 * raises EntryCompletedEvent, while AddEntry raises EntryAddedEvent after its insert. After
 * Dispose, AddEntry and GetAllEntries throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using RenvaLia.Data;
using RenvaLia.FeatureManager;
using RenvaLia.Logs;
using RenvaLia.Sync;
using EvmeLor;
using IxbeRex.Metrics;
using IxbeRex.Util;
using log4net;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace RenvaLia.Journal
{
    public class DirectSqliteJournal : IJournal
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DirectSqliteJournal));

        /// <summary>
        /// Volatile so that a Dispose on one thread is seen by EnsureNotDisposed on another without
        /// taking either lock.
        /// </summary>
        private volatile bool isDisposed = false;

        private readonly ISqliteDatabaseProvider sqliteDbProvider;

        /// <summary>
        /// Both connections start null. The Execute helpers open them on first use and reopen them
        /// whenever they are Closed or Broken.
        /// </summary>
        private SqliteConnection dbWriteConnection;
        private SqliteConnection dbReadConnection;

        /// <summary>
        /// Id receives entry.MessageId, so SELECT_SQL's ascending order follows those ids and
        /// DELETE_SQL removes one entry's row by that same value.
        /// </summary>
        private const string INSERT_SQL = "INSERT INTO JournalEntries (Id, Json) VALUES (@id, @json)";
        private const string SELECT_SQL = "SELECT * FROM JournalEntries ORDER BY Id ASC";
        /// <summary>
        /// ExecuteReadSql reads columns 0 and 1 by position, so these SELECT * queries depend on Id
        /// and Json being the first two columns.
        /// </summary>
        private const string HAS_ENTRIES_SQL = "SELECT * FROM JournalEntries LIMIT 1";
        private const string DELETE_SQL = "DELETE FROM JournalEntries WHERE Id = @id";
        private const string DELETE_ALL_SQL = "DELETE FROM JournalEntries";

        public event JournalEntryAddedEventHandler EntryAddedEvent;
        public event JournalEntryCompletedEventHandler EntryCompletedEvent;
        
        // Use two different locks for each connection:
        //   1. dbWriteConnection to be used during the Enqueue operation invoked by the FS Events, and
        //   2. dbReadConnection to be used when dequeuing the log entries from the Journal.
        private object writeConnectionLock = new object();
        private object readConnectionLock = new object();

        public DirectSqliteJournal(ISqliteDatabaseProvider sqliteDbProvider, bool isCleanStart)
        {
            this.sqliteDbProvider = sqliteDbProvider;

            //Delete all entries from previous run.
            if (isCleanStart)
            {
                // When isCleanStart is true, every row left from an earlier run is removed before
                // use; otherwise those rows are returned by the first GetAllEntries.
                this.ExecuteWithWriteConnection((conn) =>
                {
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = DELETE_ALL_SQL;
                        cmd.ExecuteNonQuery();
                    }
                });
            }
        }

        public bool AddEntry(JournalEntry entry)
        {
            EnsureNotDisposed();
            // Serialization runs outside the write lock, so only the insert itself is serialized
            // across callers.
            var messageJson = JsonConvert.SerializeObject(entry);
            this.ExecuteWithWriteConnection(conn => { SaveEntry(entry.MessageId, messageJson, conn); });
            LOG.Info($"Enqueued entry: {entry}");

            // The event fires only after the insert has returned; an insert failure propagates as
            // an exception and skips both the log line and the event.
            EntryAddedEvent?.Invoke(entry);
            // Always true, because failures surface as exceptions rather than as a false result.
            return true;
        }

        public IList<JournalEntry> GetAllEntries()
        {
            EnsureNotDisposed();

            // All rows are first read into a list under the read lock. Each Json value is then
            // deserialized and wrapped in a new JournalEntry whose callback captures the row's
            // table Id for deletion.
            return ExecuteWithReadConnection(conn => ExecuteReadSql(conn, SELECT_SQL))
                .ConvertAll(dbEntry => new JournalEntry(
                        JsonConvert.DeserializeObject<JournalEntry>(dbEntry.Item2),
                        e =>
                        {
                            // The delete runs on the read connection and lock, so completing
                            // entries does not contend with AddEntry; the event is raised only
                            // after the delete has succeeded.
                            this.ExecuteWithReadConnection((conn) => { DeleteEntry(dbEntry.Item1, conn); });
                            EntryCompletedEvent?.Invoke(e);
                        }
                    )
                );
        }

        public bool IsEmpty()
        {
            // HAS_ENTRIES_SQL returns at most one row, so the count is 0 or 1, and a count of 0
            // means the table is empty.
            return ExecuteWithReadConnection(conn => ExecuteReadSql(conn, HAS_ENTRIES_SQL).Count <= 0);
        }

        public void Dispose()
        {
            // The flag is set first so that later AddEntry and GetAllEntries calls throw before
            // they reach a connection.
            this.isDisposed = true;
            
            // release database connections
            DatabaseProviderFactory.TryReleaseConnection(dbWriteConnection);
            DatabaseProviderFactory.TryReleaseConnection(dbReadConnection);
        }

        private void EnsureNotDisposed()
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException("Unable to call method because object has already been disposed");
            }
        }

        private void ExecuteWithWriteConnection(Action<SqliteConnection> action)
        {   
            Profiler.BeforeLock();
            lock (writeConnectionLock)
            {
                Profiler.AfterLock();
                try
                {
                    // A missing, Closed or Broken connection is released and replaced, while an
                    // Open one is reused across calls.
                    if (this.dbWriteConnection == null || this.dbWriteConnection.State == System.Data.ConnectionState.Closed ||
                        this.dbWriteConnection.State == System.Data.ConnectionState.Broken)
                    {
                        DatabaseProviderFactory.TryReleaseConnection(this.dbWriteConnection);
                        this.dbWriteConnection = this.sqliteDbProvider.OpenConnection();
                    }
                    action(this.dbWriteConnection);
                }
                catch (SqliteException e)
                {
                    // The helper may map the SQLite error, given the database path, to a different
                    // exception that is thrown instead; when it yields nothing, throw; rethrows
                    // the original with its stack trace.
                    DatabaseProviderFactory.TransformDbExceptionIfNeeded(this.sqliteDbProvider.DatabasePath, e).IfPresent(ex => throw ex);
                    throw;
                }
            }
        }
        
        /// <summary>
        /// Clears the field so that the next write opens a fresh connection through
        /// sqliteDbProvider.
        /// </summary>
        internal void ResetDbWriteConnection()
        {
            DatabaseProviderFactory.TryReleaseConnection(this.dbWriteConnection);
            this.dbWriteConnection = null;
        }

        private void ExecuteWithReadConnection(Action<SqliteConnection> action)
        {
            // Adapts the action to a function returning object, so both overloads share one
            // lock-and-reopen path.
            this.ExecuteWithReadConnection<object>(action.ToFunc());
        }

        private R ExecuteWithReadConnection<R>(Func<SqliteConnection, R> function)
        {
            Profiler.BeforeLock();
            lock (readConnectionLock)
            {
                Profiler.AfterLock();
                try
                {
                    if (this.dbReadConnection == null || this.dbReadConnection.State == System.Data.ConnectionState.Closed ||
                        this.dbReadConnection.State == System.Data.ConnectionState.Broken)
                    {
                        DatabaseProviderFactory.TryReleaseConnection(this.dbReadConnection);
                        this.dbReadConnection = this.sqliteDbProvider.OpenConnection();
                    }
                    return function(this.dbReadConnection);
                }
                catch (SqliteException e)
                {
                    DatabaseProviderFactory.TransformDbExceptionIfNeeded(this.sqliteDbProvider.DatabasePath, e).IfPresent(ex => throw ex);
                    throw;
                }
            }
        }
        
        private static void SaveEntry(long id, string json, SqliteConnection conn)
        {
            // The id and JSON are passed as parameters, so the JSON text is never spliced into the
            // SQL string.
            using (SqliteCommand cmd = new SqliteCommand(INSERT_SQL, conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@json", json);
                cmd.ExecuteNonQuery();
            }
        }

        private static List<Tuple<long, string>> ExecuteReadSql(SqliteConnection conn, string sql)
        {
            List<Tuple<long, string>> result = new List<Tuple<long, string>>();

            using (SqliteCommand cmd = new SqliteCommand(sql, conn))
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    result.Add(Tuple.Create(reader.GetInt64(0), reader.GetString(1)));
                }
            }

            return result;
        }

        private static void DeleteEntry(long id, SqliteConnection conn)
        {
            using (SqliteCommand cmd = new SqliteCommand(DELETE_SQL, conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
