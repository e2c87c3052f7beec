using System;
using Amazon.Workdocs.Drive.Backup.DataModel;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Amazon.Workdocs.Drive.Backup.Migrations
{
    /// <summary>
    /// Creates the tables of <see cref="BackupContext"/> as its model snapshot describes them.
    /// </summary>
    [DbContext(typeof(BackupContext))]
    [Migration("20180101000000_InitialCreate")]
    public class InitialCreate : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable("ActionQueue", table => new
            {
                ActionQueueId = table.Column<int>().Annotation("Sqlite:Autoincrement", true),
                Action = table.Column<string>(nullable: true),
                FileName = table.Column<string>(nullable: true),
                FilePath = table.Column<string>(nullable: true),
                FileSize = table.Column<long>(),
                IsComplete = table.Column<bool>(),
                OldFileName = table.Column<string>(nullable: true),
                OldFilePath = table.Column<string>(nullable: true)
            }, constraints: table => table.PrimaryKey("PK_ActionQueue", x => x.ActionQueueId));

            migrationBuilder.CreateTable("ActivityFeed", table => new
            {
                ActivityFeedId = table.Column<int>().Annotation("Sqlite:Autoincrement", true),
                Message = table.Column<string>(nullable: true),
                Timestamp = table.Column<DateTime>()
            }, constraints: table => table.PrimaryKey("PK_ActivityFeed", x => x.ActivityFeedId));

            migrationBuilder.CreateTable("BackupStatus", table => new
            {
                BackupStatusId = table.Column<int>().Annotation("Sqlite:Autoincrement", true),
                IsBackupEnabled = table.Column<bool>()
            }, constraints: table => table.PrimaryKey("PK_BackupStatus", x => x.BackupStatusId));

            migrationBuilder.CreateTable("Directories", table => new
            {
                DirectoryId = table.Column<int>().Annotation("Sqlite:Autoincrement", true),
                IncludeSubdirectories = table.Column<bool>(),
                Path = table.Column<string>(nullable: true)
            }, constraints: table => table.PrimaryKey("PK_Directories", x => x.DirectoryId));

            migrationBuilder.CreateTable("EventQueue", table => new
            {
                EventQueueId = table.Column<int>().Annotation("Sqlite:Autoincrement", true),
                ChangeType = table.Column<string>(nullable: true),
                FileName = table.Column<string>(nullable: true),
                FilePath = table.Column<string>(nullable: true),
                IsComplete = table.Column<bool>(),
                OldFileName = table.Column<string>(nullable: true),
                OldFilePath = table.Column<string>(nullable: true),
                TimeStamp = table.Column<DateTime>()
            }, constraints: table => table.PrimaryKey("PK_EventQueue", x => x.EventQueueId));

            migrationBuilder.CreateIndex("IX_EventQueue_TimeStamp", "EventQueue", "TimeStamp");

            migrationBuilder.CreateTable("LocalFsStructure", table => new
            {
                LocalFsStructureId = table.Column<long>().Annotation("Sqlite:Autoincrement", true),
                BackupFolderPath = table.Column<string>(nullable: true),
                FileId = table.Column<long>(),
                FileSize = table.Column<long>(),
                LastWriteTimeUtc = table.Column<DateTime>(),
                Path = table.Column<string>(nullable: true)
            }, constraints: table => table.PrimaryKey("PK_LocalFsStructure", x => x.LocalFsStructureId));

            migrationBuilder.CreateTable("PendingRemoteOperations", table => new
            {
                PendingRemoteOperationsId = table.Column<long>().Annotation("Sqlite:Autoincrement", true),
                FileId = table.Column<long>(),
                FsOperation = table.Column<int>(),
                HardLinkId = table.Column<string>(nullable: true),
                PendingRemoteOperationsManualId = table.Column<long>(),
                PresentPath = table.Column<string>(nullable: true),
                PreviousPath = table.Column<string>(nullable: true)
            }, constraints: table => table.PrimaryKey("PK_PendingRemoteOperations", x => x.PendingRemoteOperationsId));

            migrationBuilder.CreateTable("RemoteFileIndex", table => new
            {
                RemoteFileIndexId = table.Column<int>().Annotation("Sqlite:Autoincrement", true),
                BackupTime = table.Column<DateTime>(),
                FileName = table.Column<string>(nullable: true),
                FileType = table.Column<string>(nullable: true),
                LocalPath = table.Column<string>(nullable: true),
                MachineName = table.Column<string>(nullable: true),
                RemotePath = table.Column<string>(nullable: true)
            }, constraints: table => table.PrimaryKey("PK_RemoteFileIndex", x => x.RemoteFileIndexId));

            migrationBuilder.CreateTable("StagingQueue", table => new
            {
                StagingQueueId = table.Column<int>().Annotation("Sqlite:Autoincrement", true),
                Action = table.Column<string>(nullable: true),
                FileName = table.Column<string>(nullable: true),
                FilePath = table.Column<string>(nullable: true),
                IsComplete = table.Column<bool>(),
                OldFileName = table.Column<string>(nullable: true),
                OldFilePath = table.Column<string>(nullable: true)
            }, constraints: table => table.PrimaryKey("PK_StagingQueue", x => x.StagingQueueId));
        }
    }
}
