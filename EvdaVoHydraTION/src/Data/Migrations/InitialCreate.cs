/*
 * Creates the first four tables of the downloader database on an empty file: tracks, their
 * sources, provider metadata observations and the approved metadata fields, with their keys,
 * check constraints, defaults, indexes and foreign keys. Every later migration builds on these
 * tables; columns that later migrations add (such as accepted_source_id on tracks or file_path on
 * track_sources) are left to them. Down drops the four tables again.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EvdaVo.HydraTION.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // tracks is created first because each of the other three tables declares a foreign
            // key to tracks.Id. The autoincrement annotation keeps SQLite from reusing the id of a
            // deleted track. Only title and state are NOT NULL, and an insert that leaves state
            // out gets 'candidate'. Timestamps such as exported_at are stored as TEXT.
            migrationBuilder.CreateTable(
                name: "tracks",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    spotify_id = table.Column<string>(type: "TEXT", nullable: true),
                    title = table.Column<string>(type: "TEXT", nullable: false),
                    artist = table.Column<string>(type: "TEXT", nullable: true),
                    duration_ms = table.Column<int>(type: "INTEGER", nullable: true),
                    content_hash = table.Column<byte[]>(type: "BLOB", nullable: true),
                    state = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "candidate"),
                    manager_track_id = table.Column<string>(type: "TEXT", nullable: true),
                    exported_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tracks", x => x.Id);
                    // SQLite compares these strings case-sensitively, so 'Accepted' or 'done'
                    // makes the write fail. The column default 'candidate' is in the list, so an
                    // insert that omits state still passes the check.
                    table.CheckConstraint("CK_tracks_state", "state IN ('candidate','downloading','quarantine','rejected','accepted','tagged','exporting','exported')");
                });

            // This table must exist before track_metadata, whose origin_id refers to it. Rows need
            // provider and payload; confidence is a nullable REAL and provider_ref may stay null.
            migrationBuilder.CreateTable(
                name: "metadata_observations",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    track_id = table.Column<long>(type: "INTEGER", nullable: false),
                    provider = table.Column<string>(type: "TEXT", nullable: false),
                    payload = table.Column<string>(type: "TEXT", nullable: false),
                    provider_ref = table.Column<string>(type: "TEXT", nullable: true),
                    observed_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    confidence = table.Column<double>(type: "REAL", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_metadata_observations", x => x.Id);
                    // Deleting a track deletes every observation row that names it in track_id.
                    table.ForeignKey(
                        name: "FK_metadata_observations_tracks_track_id",
                        column: x => x.track_id,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // attempts and successes start at 0 and state starts at 'candidate' when an insert
            // omits them. Any counting upward is left to the code that updates the row.
            migrationBuilder.CreateTable(
                name: "track_sources",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    track_id = table.Column<long>(type: "INTEGER", nullable: false),
                    kind = table.Column<string>(type: "TEXT", nullable: false),
                    locator = table.Column<string>(type: "TEXT", nullable: false),
                    expected_bytes = table.Column<long>(type: "INTEGER", nullable: true),
                    expected_duration_ms = table.Column<int>(type: "INTEGER", nullable: true),
                    attempts = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    successes = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    last_attempt_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    last_success_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    last_outcome = table.Column<string>(type: "TEXT", nullable: true),
                    state = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "candidate")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_track_sources", x => x.Id);
                    // This list shares only 'candidate' with the track states, so a source cannot
                    // be set to a track state such as 'accepted'.
                    table.CheckConstraint("CK_track_sources_state", "state IN ('materialized','candidate','stale','dead')");
                    // Deleting a track deletes its sources.
                    table.ForeignKey(
                        name: "FK_track_sources_tracks_track_id",
                        column: x => x.track_id,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The table has no surrogate id. It is created last because it holds foreign keys to
            // both tracks and metadata_observations.
            migrationBuilder.CreateTable(
                name: "track_metadata",
                columns: table => new
                {
                    track_id = table.Column<long>(type: "INTEGER", nullable: false),
                    field = table.Column<string>(type: "TEXT", nullable: false),
                    value = table.Column<string>(type: "TEXT", nullable: false),
                    origin_kind = table.Column<string>(type: "TEXT", nullable: false),
                    origin_id = table.Column<long>(type: "INTEGER", nullable: true),
                    approved_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    written_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The composite key allows one approved value per track and field name.
                    // Inserting (5, 'title') twice fails on the second insert, so changing a value
                    // means updating the existing row. The same field under track 6 is accepted.
                    table.PrimaryKey("PK_track_metadata", x => new { x.track_id, x.field });
                    // The schema does not tie origin_kind to origin_id, so any kind may come with
                    // or without an observation id.
                    table.CheckConstraint("CK_track_metadata_origin_kind", "origin_kind IN ('provider','analysis','manual')");
                    // An observation cannot be deleted while a field still names it as its origin.
                    table.ForeignKey(
                        name: "FK_track_metadata_metadata_observations_origin_id",
                        column: x => x.origin_id,
                        principalTable: "metadata_observations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Track deletion also removes the approved fields of that track.
                    table.ForeignKey(
                        name: "FK_track_metadata_tracks_track_id",
                        column: x => x.track_id,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The index lets per-track observation reads seek. It also lets the cascade from a
            // deleted track find matching rows without a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_metadata_observations_track_id",
                table: "metadata_observations",
                column: "track_id");

            // Before an observation is deleted, the Restrict rule looks for fields that still name
            // it, and this index lets that lookup seek.
            migrationBuilder.CreateIndex(
                name: "IX_track_metadata_origin_id",
                table: "track_metadata",
                column: "origin_id");

            // The index is not unique, so many sources of one track may share a state. A query
            // such as WHERE track_id = 5 AND state = 'candidate' seeks straight to the matching
            // rows.
            migrationBuilder.CreateIndex(
                name: "idx_src_try",
                table: "track_sources",
                columns: new[] { "track_id", "state" });

            // Track 5 with kind 'k' and locator 'x' can be added only once. The same kind and
            // locator under track 6 is accepted, and so is track 5 with another kind.
            migrationBuilder.CreateIndex(
                name: "ux_track_sources_track_kind_locator",
                table: "track_sources",
                columns: new[] { "track_id", "kind", "locator" },
                unique: true);

            // Unique only among tracks that have a hash.
            migrationBuilder.CreateIndex(
                name: "ux_tracks_content_hash",
                table: "tracks",
                column: "content_hash",
                unique: true,
                filter: "content_hash IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dependents go first, so no foreign key points at a dropped table.
            migrationBuilder.DropTable(
                name: "track_metadata");

            // After track_metadata is gone, no table in this schema still refers to track_sources.
            migrationBuilder.DropTable(
                name: "track_sources");

            // Observations can only go once track_metadata is gone, because its origin_id referred
            // to them.
            migrationBuilder.DropTable(
                name: "metadata_observations");

            // tracks is dropped last, because all three other tables referred to it.
            migrationBuilder.DropTable(
                name: "tracks");
        }
    }
}
