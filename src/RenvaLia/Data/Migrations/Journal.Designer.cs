using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

namespace RenvaLia.Data.Migrations
{
    [Migration("20180522090000_Journal")]
    [DbContext(typeof(DatabaseContext))]
    public class Journal : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable("JournalEntries", table => new
            {
                Id = table.Column<long>(),
                Json = table.Column<string>()
            }, constraints:
                table => { table.PrimaryKey("PK_JournalEntries", x => x.Id); });

        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("JournalEntries");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity("AlbeRix.Data.Models.DatabaseContext", b =>
            {
                b.ToTable("JournalEntries");

                b.Property<string>("Json");

                b.Property<long>("Id").ValueGeneratedOnAdd();

                b.HasKey("Json");

                b.HasKey("Id");
            });
        }
    }
}
