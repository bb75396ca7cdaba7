/*
 * Up creates the identity tables and indexes and adds a nullable link column on pool_entries; Down
 * drops all of them again. Rolling back therefore discards every stored identity, row mapping and
 * backfill mark.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EvdaVo.HydraTION.Data.Migrations
{
    /// <inheritdoc />
    public partial class O1NumerUtworu : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing pool entries stay valid with no identity. No foreign key is
            // declared, so the database accepts any value here.
            migrationBuilder.AddColumn<long>(
                name: "identity_id",
                table: "pool_entries",
                type: "INTEGER",
                nullable: true);

            // The id has no autoincrement annotation, so whoever inserts a mark must supply the
            // id.
            migrationBuilder.CreateTable(
                name: "identity_backfill",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false),
                    done_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_identity_backfill", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "row_identity",
                columns: table => new
                {
                    folder_key = table.Column<string>(type: "TEXT", nullable: false),
                    row_key = table.Column<string>(type: "TEXT", nullable: false),
                    name_key = table.Column<string>(type: "TEXT", nullable: false),
                    identity_id = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows at most one identity per folder and row. Many rows
                    // may still share one identity_id.
                    table.PrimaryKey("PK_row_identity", x => new { x.folder_key, x.row_key });
                });

            // Sqlite:Autoincrement makes SQLite use AUTOINCREMENT, so ids of deleted identities
            // are not handed out again.
            migrationBuilder.CreateTable(
                name: "track_identity",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    spotify_id = table.Column<string>(type: "TEXT", nullable: true),
                    norm_artist = table.Column<string>(type: "TEXT", nullable: false),
                    norm_title = table.Column<string>(type: "TEXT", nullable: false),
                    duration_ms = table.Column<int>(type: "INTEGER", nullable: true),
                    created_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_track_identity", x => x.id);
                });

            // The index is not unique, so several identities may share one normalised artist and
            // title, for example with different durations.
            migrationBuilder.CreateIndex(
                name: "IX_track_identity_norm_artist_norm_title",
                table: "track_identity",
                columns: new[] { "norm_artist", "norm_title" });

            // Also not unique, and rows with a null spotify_id are indexed as well.
            migrationBuilder.CreateIndex(
                name: "IX_track_identity_spotify_id",
                table: "track_identity",
                column: "spotify_id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "identity_backfill");

            migrationBuilder.DropTable(
                name: "row_identity");

            migrationBuilder.DropTable(
                name: "track_identity");

            // The column is dropped only after the tables, so Down leaves pool_entries as it was
            // before Up.
            migrationBuilder.DropColumn(
                name: "identity_id",
                table: "pool_entries");
        }
    }
}
