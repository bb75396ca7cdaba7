/*
 * Adds a nullable found_query text column to track_sources when upgrading and drops it when
 * downgrading, matching the FoundQuery property in the model snapshot.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace EvdaVo.HydraTION.Data.Migrations
{
    /// <inheritdoc />
    public partial class FoundQuery : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing source rows get null and no default is needed.
            migrationBuilder.AddColumn<string>(
                name: "found_query",
                table: "track_sources",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any stored queries are lost, and reapplying Up brings them back as null.
            migrationBuilder.DropColumn(
                name: "found_query",
                table: "track_sources");
        }
    }
}
