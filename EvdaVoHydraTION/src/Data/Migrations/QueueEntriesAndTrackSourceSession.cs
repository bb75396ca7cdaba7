/*
 * Up links track_sources rows to a download session through a new nullable session_id column and
 * creates queue_entries, an ordered per-session list of tracks with claim and heartbeat columns.
 * Down undoes these steps in reverse order. In each table, the column or table is created before
 * its index and foreign key.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EvdaVo.HydraTION.Data.Migrations
{
    /// <inheritdoc />
    public partial class QueueEntriesAndTrackSourceSession : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so track_sources rows that already exist stay valid without a session and
            // need no default value.
            migrationBuilder.AddColumn<long>(
                name: "session_id",
                table: "track_sources",
                type: "INTEGER",
                nullable: true);

            // claimed_by and heartbeat_utc may both be null, so a newly added entry carries no
            // claim; artist, spotify_id, duration and playlist fields are optional, but title is
            // required.
            migrationBuilder.CreateTable(
                name: "queue_entries",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    session_id = table.Column<long>(type: "INTEGER", nullable: false),
                    position = table.Column<int>(type: "INTEGER", nullable: false),
                    artist = table.Column<string>(type: "TEXT", nullable: true),
                    title = table.Column<string>(type: "TEXT", nullable: false),
                    spotify_id = table.Column<string>(type: "TEXT", nullable: true),
                    duration_ms = table.Column<int>(type: "INTEGER", nullable: true),
                    source_playlist_name = table.Column<string>(type: "TEXT", nullable: true),
                    source_playlist_url = table.Column<string>(type: "TEXT", nullable: true),
                    added_at_utc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    claimed_by = table.Column<string>(type: "TEXT", nullable: true),
                    heartbeat_utc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_queue_entries", x => x.Id);
                    // Cascade: deleting a download session deletes its queue entries along with
                    // it.
                    table.ForeignKey(
                        name: "FK_queue_entries_download_sessions_session_id",
                        column: x => x.session_id,
                        principalTable: "download_sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_track_sources_session_id",
                table: "track_sources",
                column: "session_id");

            // The composite (session_id, position) index serves reads of one session's entries in
            // position order; it is not unique, so two entries may share a position.
            migrationBuilder.CreateIndex(
                name: "idx_queue_entries_session_position",
                table: "queue_entries",
                columns: new[] { "session_id", "position" });

            // Restrict: a download session cannot be deleted while any track source still
            // references it, unlike its queue entries, which cascade.
            migrationBuilder.AddForeignKey(
                name: "FK_track_sources_download_sessions_session_id",
                table: "track_sources",
                column: "session_id",
                principalTable: "download_sessions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key goes first because the column it constrains is dropped below.
            migrationBuilder.DropForeignKey(
                name: "FK_track_sources_download_sessions_session_id",
                table: "track_sources");

            // Dropping the table also discards every queued row, together with its index and
            // foreign key.
            migrationBuilder.DropTable(
                name: "queue_entries");

            migrationBuilder.DropIndex(
                name: "IX_track_sources_session_id",
                table: "track_sources");

            migrationBuilder.DropColumn(
                name: "session_id",
                table: "track_sources");
        }
    }
}
