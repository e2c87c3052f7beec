using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

namespace RenvaLia.Data.Migrations
{
    [Migration("20170815090000_Initial")]    
    [DbContext(typeof(DatabaseContext))]
    public class Initial : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable("ResourceMetadata", table => new
            {
                LocalPath = table.Column<string>(),
                Id = table.Column<string>(),
                CreatedDate = table.Column<DateTime>(),
                LastUpdatedDate = table.Column<DateTime>(),
                Type = table.Column<string>(),
                State = table.Column<string>(),
                Size = table.Column<long>(),
                CachedSignature = table.Column<string>(nullable: true),
                LastAccessedTime = table.Column<DateTime>()
            }, constraints:
                table => { table.PrimaryKey("PK_RelativePath", x => x.LocalPath); });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("ResourceMetadata");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity("AlbeRix.Data.Models.DatabaseContext", b =>
            {
                b.ToTable("ResourceMetadata");

                b.Property<string>("LocalPath");

                b.Property<string>("Id");

                b.Property<DateTime>("CreatedDate");

                b.Property<DateTime>("LastUpdatedDate");

                b.Property<string>("Type");

                b.Property<string>("State");

                b.Property<long>("Size");

                b.Property<string>("CachedSignature");

                b.Property<DateTime>("LastAccessedTime");

                b.HasKey("LocalPath");

                b.HasKey("Id");

                b.HasKey("CreatedDate");

                b.HasKey("LastUpdatedDate");

                b.HasKey("Type");

                b.HasKey("State");

                b.HasKey("Size");

                b.HasKey("LastAccessedTime");
            });
        }
    }
}
