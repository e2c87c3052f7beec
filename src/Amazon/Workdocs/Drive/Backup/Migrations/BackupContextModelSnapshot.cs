/*
 * Records the BackupContext model as Entity Framework Core migrations last captured it. It covers
 * eight tables with their columns, keys and one index. When a new migration is added, this
 * description is compared with the live model built by BackupContext to work out schema changes,
 * and it is rewritten afterwards. Editing an entity class without a matching migration leaves this
 * file and the database schema describing the old shape.
 */
using System;
using Amazon.Workdocs.Drive.Backup.DataModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Amazon.Workdocs.Drive.Backup.Migrations
{
    /// <summary>
    /// Binds the snapshot to BackupContext so the migration tooling pairs it with that context.
    /// </summary>
    [DbContext(typeof(BackupContext))]
    class BackupContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Entities are named by full type-name strings rather than typed references, so renaming
        /// or moving a class changes the names compared here.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "1.1.5");

            // CommonQueue has no entity of its own. Its five inherited columns are repeated inside
            // the ActionQueue, EventQueue and StagingQueue tables.
            modelBuilder.Entity("Amazon.Workdocs.Drive.Backup.DataModel.ActionQueue", b =>
                {
                    // The key is generated by the database on insert, so new rows are added with
                    // the default id.
                    b.Property<int>("ActionQueueId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Action");

                    b.Property<string>("FileName");

                    b.Property<string>("FilePath");

                    b.Property<long>("FileSize");

                    b.Property<bool>("IsComplete");

                    b.Property<string>("OldFileName");

                    b.Property<string>("OldFilePath");

                    // Each entity's key is its single id property, and the snapshot declares no
                    // relationships between the tables.
                    b.HasKey("ActionQueueId");

                    b.ToTable("ActionQueue");
                });

            modelBuilder.Entity("Amazon.Workdocs.Drive.Backup.DataModel.ActivityFeed", b =>
                {
                    b.Property<int>("ActivityFeedId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Message");

                    b.Property<DateTime>("Timestamp");

                    b.HasKey("ActivityFeedId");

                    b.ToTable("ActivityFeed");
                });

            modelBuilder.Entity("Amazon.Workdocs.Drive.Backup.DataModel.BackupStatus", b =>
                {
                    b.Property<int>("BackupStatusId")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("IsBackupEnabled");

                    b.HasKey("BackupStatusId");

                    b.ToTable("BackupStatus");
                });

            modelBuilder.Entity("Amazon.Workdocs.Drive.Backup.DataModel.Directory", b =>
                {
                    b.Property<int>("DirectoryId")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("IncludeSubdirectories");

                    b.Property<string>("Path");

                    b.HasKey("DirectoryId");

                    // The table takes its name from the Directories DbSet rather than from the
                    // Directory class.
                    b.ToTable("Directories");
                });

            modelBuilder.Entity("Amazon.Workdocs.Drive.Backup.DataModel.EventQueue", b =>
                {
                    b.Property<int>("EventQueueId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ChangeType");

                    b.Property<string>("FileName");

                    b.Property<string>("FilePath");

                    b.Property<bool>("IsComplete");

                    b.Property<string>("OldFileName");

                    b.Property<string>("OldFilePath");

                    b.Property<DateTime>("TimeStamp");

                    b.HasKey("EventQueueId");

                    // Mirrors the HasIndex call on TimeStamp in BackupContext.OnModelCreating;
                    // removing one without the other would make the next migration add or drop the
                    // index.
                    b.HasIndex("TimeStamp");

                    b.ToTable("EventQueue");
                });

            modelBuilder.Entity("Amazon.Workdocs.Drive.Backup.DataModel.LocalFsStructure", b =>
                {
                    b.Property<long>("LocalFsStructureId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("BackupFolderPath");

                    b.Property<long>("FileId");

                    b.Property<long>("FileSize");

                    b.Property<DateTime>("LastWriteTimeUtc");

                    b.Property<string>("Path");

                    b.HasKey("LocalFsStructureId");

                    b.ToTable("LocalFsStructure");
                });

            modelBuilder.Entity("Amazon.Workdocs.Drive.Backup.DataModel.PendingRemoteOperations", b =>
                {
                    b.Property<long>("PendingRemoteOperationsId")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("FileId");

                    // The BackupFsOperation property is stored as an integer column.
                    b.Property<int>("FsOperation");

                    b.Property<string>("HardLinkId");

                    // Unlike the key above, this id has no ValueGeneratedOnAdd, so the database
                    // never fills it in.
                    b.Property<long>("PendingRemoteOperationsManualId");

                    b.Property<string>("PresentPath");

                    b.Property<string>("PreviousPath");

                    b.HasKey("PendingRemoteOperationsId");

                    b.ToTable("PendingRemoteOperations");
                });

            modelBuilder.Entity("Amazon.Workdocs.Drive.Backup.DataModel.RemoteFileIndex", b =>
                {
                    b.Property<int>("RemoteFileIndexId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("BackupTime");

                    b.Property<string>("FileName");

                    b.Property<string>("FileType");

                    b.Property<string>("LocalPath");

                    b.Property<string>("MachineName");

                    b.Property<string>("RemotePath");

                    b.HasKey("RemoteFileIndexId");

                    b.ToTable("RemoteFileIndex");
                });

            modelBuilder.Entity("Amazon.Workdocs.Drive.Backup.DataModel.StagingQueue", b =>
                {
                    b.Property<int>("StagingQueueId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Action");

                    b.Property<string>("FileName");

                    b.Property<string>("FilePath");

                    b.Property<bool>("IsComplete");

                    b.Property<string>("OldFileName");

                    b.Property<string>("OldFilePath");

                    b.HasKey("StagingQueueId");

                    b.ToTable("StagingQueue");
                });
        }
    }
}
