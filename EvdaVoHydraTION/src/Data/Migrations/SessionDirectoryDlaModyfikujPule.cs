/*
 * Adds a nullable text column, session_directory, to download_sessions on upgrade and removes it
 * on downgrade.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EvdaVo.HydraTION.Data.Migrations
{
    /// <inheritdoc />
    public partial class SessionDirectoryDlaModyfikujPule : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable and has no default, so existing session rows get NULL and
            // need no backfill.
            migrationBuilder.AddColumn<string>(
                name: "session_directory",
                table: "download_sessions",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column loses any directory values stored after the upgrade.
            migrationBuilder.DropColumn(
                name: "session_directory",
                table: "download_sessions");
        }
    }
}
