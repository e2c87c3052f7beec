using log4net;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.IO;

namespace Amazon.Workdocs.Drive.Backup.DataModel
{
    public class BackupContext : DbContext
    {
        private string dbPath;
        public DbSet<Directory> Directories { get; set; }

        /// <summary>
        /// staging queues has all operations that needs to be pushed to remote
        /// </summary>
        public DbSet<StagingQueue> StagingQueue { get; set; }

        /// <summary>
        /// event queue holds all operations that needs to be converted to staging queue
        /// </summary>
        public DbSet<EventQueue> EventQueue { get; set; }
        public DbSet<ActionQueue> ActionQueue { get; set; }
        
        public DbSet<RemoteFileIndex> RemoteFileIndex { get; set; }

        public DbSet<ActivityFeed> ActivityFeed { get; set; }

        public DbSet<BackupStatus> BackupStatus { get; set; }

        public DbSet<LocalFsStructure> LocalFsStructure { get; set; }


        public DbSet<PendingRemoteOperations> PendingRemoteOperations { get; set; }

        /// <summary>
        /// Used for DB Migrations during app installation
        /// </summary>
        public BackupContext() : this("UnusedDbMigrationPath")
        {
        }

        public BackupContext(string dbPath)
        {
            this.dbPath = dbPath;
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite($"Data source={dbPath}");
            optionsBuilder.ConfigureWarnings(x=>x.Ignore(RelationalEventId.QueryClientEvaluationWarning, RelationalEventId.AmbientTransactionWarning));
        }
        
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
             modelBuilder.Entity<EventQueue>().HasIndex(e => e.TimeStamp);
             base.OnModelCreating(modelBuilder);
        }
    }
}
