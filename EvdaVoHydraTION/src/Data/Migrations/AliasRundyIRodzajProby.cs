/*
 * Moves the schema forward by adding two optional text columns to the source-attempt table and
 * creating two new tables: alternative queries linked to pool entries, and search rounds linked to
 * pool sessions. Up creates each table with its key, foreign key and constraint before building
 * its index. Down removes the tables before the columns, which returns the schema to its prior
 * shape. Both new tables only point at existing tables, so no stored row depends on them.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EvdaVo.HydraTION.Data.Migrations
{
    /// <inheritdoc />
    public partial class AliasRundyIRodzajProby : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so rows already in the table stay valid and read back as
            // null for this column and for origin.
            migrationBuilder.AddColumn<string>(
                name: "kind",
                table: "track_source_attempts",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "origin",
                table: "track_source_attempts",
                type: "TEXT",
                nullable: true);

            // Each row is one alternative query for a pool entry, ordered per entry by position.
            // An insert that omits enabled gets true, so the alias starts active.
            migrationBuilder.CreateTable(
                name: "pool_aliases",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    pool_entry_id = table.Column<long>(type: "INTEGER", nullable: false),
                    position = table.Column<int>(type: "INTEGER", nullable: false),
                    query = table.Column<string>(type: "TEXT", nullable: true),
                    format = table.Column<string>(type: "TEXT", nullable: true),
                    min_quality = table.Column<string>(type: "TEXT", nullable: true),
                    enabled = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    added_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_pool_aliases", x => x.id);
                    // Restrict means a pool entry that still has aliases cannot be deleted until
                    // its aliases are removed.
                    table.ForeignKey(
                        name: "FK_pool_aliases_pool_entries_pool_entry_id",
                        column: x => x.pool_entry_id,
                        principalTable: "pool_entries",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // One row per search round, tied to a pool session and a base name; every text column
            // here is required.
            migrationBuilder.CreateTable(
                name: "pool_rounds",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    pool_session_id = table.Column<long>(type: "INTEGER", nullable: false),
                    base_name = table.Column<string>(type: "TEXT", nullable: false),
                    at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    outcome = table.Column<string>(type: "TEXT", nullable: false),
                    origin = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_pool_rounds", x => x.id);
                    // SQLite rejects any insert or update whose outcome is not one of these three
                    // strings, so a new outcome value needs a new migration.
                    table.CheckConstraint("CK_pool_rounds_outcome", "outcome IN ('no_match','transfer_failed','downloaded')");
                    // Restrict blocks deleting a pool session while any round still refers to it.
                    table.ForeignKey(
                        name: "FK_pool_rounds_pool_sessions_pool_session_id",
                        column: x => x.pool_session_id,
                        principalTable: "pool_sessions",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Not unique, so two aliases of one entry may share a position.
            migrationBuilder.CreateIndex(
                name: "IX_pool_aliases_pool_entry_id_position",
                table: "pool_aliases",
                columns: new[] { "pool_entry_id", "position" });

            // With this column order, lookups by session alone, or by session and base name, can
            // use the index as well as lookups by all three columns.
            migrationBuilder.CreateIndex(
                name: "IX_pool_rounds_pool_session_id_base_name_outcome",
                table: "pool_rounds",
                columns: new[] { "pool_session_id", "base_name", "outcome" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table in SQLite also removes its indexes, so no separate index drops are
            // needed.
            migrationBuilder.DropTable(
                name: "pool_aliases");

            migrationBuilder.DropTable(
                name: "pool_rounds");

            migrationBuilder.DropColumn(
                name: "kind",
                table: "track_source_attempts");

            migrationBuilder.DropColumn(
                name: "origin",
                table: "track_source_attempts");
        }
    }
}
