/*
 * Creates the session_track_state table on upgrade and drops it on rollback. Each row records one
 * downloaded file per session and slot, with its review verdict, path and timestamps, and SQLite
 * check constraints limit slot and verdict to fixed values.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EvdaVo.HydraTION.Data.Migrations
{
    /// <inheritdoc />
    public partial class S0StanPlikuWSesji : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both DateTimeOffset columns are stored as SQLite TEXT.
            migrationBuilder.CreateTable(
                name: "session_track_state",
                columns: table => new
                {
                    session_name = table.Column<string>(type: "TEXT", nullable: false),
                    track_base_name = table.Column<string>(type: "TEXT", nullable: false),
                    slot = table.Column<string>(type: "TEXT", nullable: false),
                    review_state = table.Column<string>(type: "TEXT", nullable: false),
                    decided_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    relative_path = table.Column<string>(type: "TEXT", nullable: true),
                    attempt_id = table.Column<string>(type: "TEXT", nullable: true),
                    state_changed_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows at most two rows per session and track base name,
                    // one per slot; a second insert for the same triple fails.
                    table.PrimaryKey("PK_session_track_state", x => new { x.session_name, x.track_base_name, x.slot });
                    // SQLite rejects any other verdict on insert or update, so adding one needs a
                    // new migration that also updates the model snapshot.
                    table.CheckConstraint("CK_session_track_state_review_state", "review_state IN ('pending','accepted','rejected','kept_bad')");
                    table.CheckConstraint("CK_session_track_state_slot", "slot IN ('primary','alternative')");
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback discards every recorded verdict and path along with the table.
            migrationBuilder.DropTable(
                name: "session_track_state");
        }
    }
}
