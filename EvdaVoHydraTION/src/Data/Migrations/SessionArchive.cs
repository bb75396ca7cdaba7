/*
 * Creates the session_archive table, which maps a session name to a directory name and an archive
 * time; Down drops it, reversing Up.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EvdaVo.HydraTION.Data.Migrations
{
    /// <inheritdoc />
    public partial class SessionArchive : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All three columns are NOT NULL, so every row must supply each value.
            migrationBuilder.CreateTable(
                name: "session_archive",
                columns: table => new
                {
                    session_name = table.Column<string>(type: "TEXT", nullable: false),
                    directory_name = table.Column<string>(type: "TEXT", nullable: false),
                    archived_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Keying on session_name allows only one archive row per session, so inserting
                    // a duplicate name fails.
                    table.PrimaryKey("PK_session_archive", x => x.session_name);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards all archived rows.
            migrationBuilder.DropTable(
                name: "session_archive");
        }
    }
}
