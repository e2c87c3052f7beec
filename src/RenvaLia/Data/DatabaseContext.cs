using RenvaLia.Data.Models; // DbModels
using Microsoft.EntityFrameworkCore; // DbContext, DbSet
using Microsoft.EntityFrameworkCore.Diagnostics; // RelationalEventId
using System; // IDisposable

namespace RenvaLia.Data
{
    // Represents a session with the database and can be used to query or save instances of DB models.
    // Constructors are internal so it can only be instantiated within the same assembly
    public class DatabaseContext : DbContext
    {
        // path to the database file
        private readonly string pathToDb;

        // Connection provider used to hook into the driver configuration factory
        private readonly IDatabaseConnectionProvider connectionProvider;

        internal DatabaseContext(string pathToDb)
        {
            this.pathToDb = pathToDb;
            this.connectionProvider = null;
        }

        internal DatabaseContext(IDatabaseConnectionProvider connectionProvider)
        {
            pathToDb = null;
            this.connectionProvider = connectionProvider;
        }

        // A DbSet represents the collection of all table entries of the specified type.
        // In this case, all entries of ResourceMetadataDb type in the ResourceMetadata table in the SQLite DB.
        public DbSet<ResourceMetadataDb> ResourceMetadata { get; set; }

        // Configures the DbContext.  Called by EF at context creation.
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (connectionProvider != null)
            {
                // Get the connection from the provider and have EF use it to connect lazily if possible.
                optionsBuilder.UseSqlite(connectionProvider.OpenConnection());
            }
            else
            {
                // Create and configure the connection string with the path.  EF will manage the connection itself.
                optionsBuilder.UseSqlite($"Data source={pathToDb}");
            }
            // Ignore this warning -- seems there is a bug in older version of EF causing this warning to spuriously appear
            optionsBuilder.ConfigureWarnings(x => x.Ignore(RelationalEventId.AmbientTransactionWarning));
        }

        // Called by EF to configure the DB model.
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<ResourceMetadataDb>()
                .HasIndex(e => e.ParentPath);

            base.OnModelCreating(modelBuilder);
        }

        // Called by EF CORE when exiting a using() block.
        public override void Dispose()
        {
            base.Dispose();
            // Release the connection to allow it to be used by another future context.
            connectionProvider?.Release();
        }
    }
}
