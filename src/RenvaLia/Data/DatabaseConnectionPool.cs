using System;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Linq;
using RenvaLia.Data.Models;
using log4net;
using Microsoft.Data.Sqlite;

namespace RenvaLia.Data
{
    /// <summary>
    /// Provides a pool of <see cref="IDatabaseConnectionProvider"/>
    /// </summary>
    public class DatabaseConnectionPool : IDatabaseConnectionPool
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DatabaseConnectionPool));

        // The backed pool
        private readonly ConcurrentBag<ConnectionProvider> connectionProviders;
        /// <summary>
        /// Volatile so a Dispose on one thread is seen by TryGet and Release on other threads
        /// without a lock.
        /// </summary>
        private volatile bool isDisposed;

        /// <summary>
        /// Initialise a <see cref="DatabaseConnectionPool"/> to hold at most <paramref name="poolSize"/>
        /// connection providers. Each connection is held for a maximum duration of <paramref name="connectionTtl"/>;
        /// after this period has elapsed the connection is considered stale and will be closed upon release.
        /// </summary>
        public DatabaseConnectionPool(string databasePath, TimeSpan connectionTtl, int poolSize)
        {
            // Every provider is created up front, but none opens a connection until OpenConnection
            // is called. A poolSize of zero or less leaves the bag empty, so TryGet always returns
            // false.
            connectionProviders = new ConcurrentBag<ConnectionProvider>();
            for (var i = 0; i < poolSize; i++)
            {
                connectionProviders.Add(new ConnectionProvider(databasePath, connectionTtl, this));
            }
        }

        /// <summary>
        /// Attempts to get a connection provider from the connection pool.
        /// </summary>
        /// <returns><c>true</c> if a <see cref="IDatabaseConnectionProvider"/> is returned. Else <paramref name="connectionProvider"/>
        /// will be null.</returns>
        public bool TryGet(out IDatabaseConnectionProvider connectionProvider)
        {
            EnsureNotDisposed();
            ConnectionProvider item;
            // TryTake never blocks. It returns false while every provider is checked out, and the
            // bag gives no order, so any idle provider may come back.
            var connect = connectionProviders.TryTake(out item);
            connectionProvider = item;
            return connect;
        }

        public void Dispose()
        {
            isDisposed = true;
            // Only providers currently in the bag are disposed here. Those checked out are
            // disposed later, when Release sees isDisposed.
            foreach (var connectionProvider in connectionProviders)
            {
                connectionProvider.Dispose();
            }
        }

        private void Release(ConnectionProvider connectionProvider)
        {
            // A provider returned after disposal is not put back, so the pool never hands it out
            // again.
            if (isDisposed)
            {
                // released after pool disposal, dispose resource
                connectionProvider.Dispose();
            }
            else
            {
                connectionProviders.Add(connectionProvider);
            }
        }

        /// <summary>
        /// Raises an <see cref="ObjectDisposedException"/> if disposed.
        /// </summary>
        private void EnsureNotDisposed()
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException("DatabaseConnectionPool object has already been disposed");
            }
        }

        private class ConnectionProvider : IDatabaseConnectionProvider
        {
            private readonly string databasePath;
            private readonly TimeSpan connectionTtl;
            private readonly DatabaseConnectionPool connectionPool;
            private readonly Stopwatch timeTracker;
            private SqliteConnection sqliteConnection;

            public ConnectionProvider(string databasePath, TimeSpan connectionTtl, DatabaseConnectionPool connectionPool)
            {
                this.databasePath = databasePath;
                this.connectionTtl = connectionTtl;
                this.connectionPool = connectionPool;
                timeTracker = new Stopwatch();
            }

            public SqliteConnection OpenConnection()
            {
                connectionPool.EnsureNotDisposed();
                // An open connection is reused. A new one is opened only when none exists or the
                // old one is Closed or Broken. The old one, which may be null, is passed to
                // TryReleaseConnection first.
                if (IsConnectionFaulty(sqliteConnection))
                {
                    DatabaseProviderFactory.TryReleaseConnection(sqliteConnection);
                    LOG.Info($"Opening database connection. Data Source='{databasePath}'");
                    sqliteConnection = new SqliteConnection($"Data Source=\"{databasePath}\";");
                    sqliteConnection.Open();
                    // The TTL clock starts when the connection opens, not at checkout. With a
                    // 5-minute TTL, a connection opened at 0 and released at 6 minutes is closed,
                    // and the next OpenConnection reopens it.
                    timeTracker.Restart();
                }

                return sqliteConnection;
            }

            public void Release()
            {
                // Before the first open the stopwatch has never run and reads zero, so a release
                // with no connection never triggers a close.
                if (timeTracker.Elapsed > connectionTtl)
                {
                    CloseConnection();
                }

                connectionPool.Release(this);
            }

            /// <summary>
            /// Close open connections when disposed.
            /// </summary>
            public void Dispose()
            {
                CloseConnection();
            }

            private void CloseConnection()
            {
                DatabaseProviderFactory.TryReleaseConnection(sqliteConnection);

                // Clearing the field makes IsConnectionFaulty true, which forces a fresh open on
                // the next OpenConnection.
                sqliteConnection = null;
            }

            private bool IsConnectionFaulty(SqliteConnection connection)
            {
                // Any other state, such as Open or Executing, counts as usable.
                return connection == null
                        || connection.State == ConnectionState.Closed
                        || connection.State == ConnectionState.Broken;
            }
        }
    }
}
