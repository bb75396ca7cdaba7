/*
 * Creates the session_archive_removals table, with one row for each removed archive file, its
 * size, timestamps, removal method and an optional trashed path, plus a lookup index on
 * session_name. Down drops the table again.
 */
#nullable disable
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace EvdaVo.HydraTION.Data.Migrations
{
    /// <inheritdoc />
    public partial class ArchiveRemovals : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column except trashed_path is NOT NULL. No constraint ties trashed_path to
            // method, so a 'trash' row may still hold null.
            migrationBuilder.CreateTable(
                name: "session_archive_removals",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", nullable: false),
                    session_name = table.Column<string>(type: "TEXT", nullable: false),
                    track_base_name = table.Column<string>(type: "TEXT", nullable: false),
                    file_name = table.Column<string>(type: "TEXT", nullable: false),
                    size = table.Column<long>(type: "INTEGER", nullable: false),
                    modified_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    method = table.Column<string>(type: "TEXT", nullable: false),
                    trashed_path = table.Column<string>(type: "TEXT", nullable: true),
                    removed_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // id is TEXT with no default, so the application supplies it. A repeated id
                    // fails the primary key.
                    table.PrimaryKey("PK_session_archive_removals", x => x.id);
                    // SQLite compares with its case-sensitive default collation, so 'Trash' is
                    // rejected.
                    table.CheckConstraint("CK_session_archive_removals_method", "method IN ('trash','permanent','unknown')");
                });

            // The index is not unique, so a session may have any number of removal rows.
            migrationBuilder.CreateIndex(
                name: "IX_session_archive_removals_session_name",
                table: "session_archive_removals",
                column: "session_name");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also drops its index and check and discards every recorded
            // removal.
            migrationBuilder.DropTable(
                name: "session_archive_removals");
        }
    }
}
