using RenvaLia.Data.Models; // IKeyed
using RenvaLia.FeatureManager; // IFeatureManager
using RenvaLia.FeatureManager.FeatureFetcher;
using IxbeRex; // Constants
using IxbeRex.Util; // Assert
using System; // IDisposable, ArgumentException
using System.IO; // Path
namespace RenvaLia.Data
{
    public class DatabaseProvider : IDatabaseProvider, IDisposable
    {
        public string DatabasePath { get; private set; }
        readonly IFeatureManager featureManager;

        private bool UseConnectionPool { get; set; }
        private readonly IDatabaseConnectionPool connectionPool;

        internal DatabaseProvider(string databasePath, IFeatureManager featureManager, IDatabaseConnectionPool connectionPool)
        {
            this.DatabasePath = Objects.RequireNonNull(databasePath);
            this.featureManager = Objects.RequireNonNull(featureManager);
            this.connectionPool = Objects.RequireNonNull(connectionPool);
            UseConnectionPool = featureManager.IsFeatureEnabled(FeatureName.UseManagedConnectionForMetadataDb);
            SubscribeToManagedConnectionFeatureChanges();
        }

        // Gets a connection to the DB file.  This can either be a actual connection to the DB in the form of
        // a DatabaseContext or a pseudo connection via a provider, where the provider can be queried for an actual
        // connection or via a pool of connections.
        public DatabaseContext GetConnection()
        {
            IDatabaseConnectionProvider connectionProvider;
            if (UseConnectionPool && connectionPool.TryGet(out connectionProvider))
            {
                return new DatabaseContext(connectionProvider);
            }
            else
            {
                // connection pool not used or no connections currently available.  Return regular DB connection
                return new DatabaseContext(DatabasePath);
            }
        }

        // Third-party managed DB connection feature support.
        // Listens for feature changes and updates the local setting currently in use.
        private void SubscribeToManagedConnectionFeatureChanges()
        {
            featureManager.SubscribeEvents(FeatureName.UseManagedConnectionForMetadataDb, 
                (s, e) => ManagedConnectionFeatureChanged(true),
                (s, e) => ManagedConnectionFeatureChanged(false));
        }

        // Update whether we use the pooling or not.
        private void ManagedConnectionFeatureChanged(bool enabled)
        {
            UseConnectionPool = enabled;
        }

        public void Dispose()
        {
            connectionPool.Dispose();
        }
    }
}
