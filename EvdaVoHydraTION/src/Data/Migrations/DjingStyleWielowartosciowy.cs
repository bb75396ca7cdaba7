/*
 * Creates a table holding optional energy, rate, strength and set-time values for each track and
 * style pair, and drops it again on rollback. Up builds the table with its range checks and a
 * foreign key to tracks; Down removes it.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EvdaVo.HydraTION.Data.Migrations
{
    /// <inheritdoc />
    public partial class DjingStyleWielowartosciowy : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "track_dj_style_profiles",
                columns: table => new
                {
                    track_id = table.Column<long>(type: "INTEGER", nullable: false),
                    style = table.Column<string>(type: "TEXT", nullable: false),
                    energy = table.Column<int>(type: "INTEGER", nullable: true),
                    rate = table.Column<int>(type: "INTEGER", nullable: true),
                    strength = table.Column<int>(type: "INTEGER", nullable: true),
                    set_time = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The composite key lets one track hold several style rows but at most one row
                    // per style, so style must be non-null.
                    table.PrimaryKey("PK_track_dj_style_profiles", x => new { x.track_id, x.style });
                    // Each check lets null through, so these values stay optional; for example,
                    // energy 4 is rejected while rate 4 is accepted.
                    table.CheckConstraint("CK_track_dj_style_profiles_energy", "energy IS NULL OR energy BETWEEN 1 AND 3");
                    table.CheckConstraint("CK_track_dj_style_profiles_rate", "rate IS NULL OR rate BETWEEN 1 AND 5");
                    table.CheckConstraint("CK_track_dj_style_profiles_strength", "strength IS NULL OR strength BETWEEN 1 AND 3");
                    // Cascade means deleting a track also deletes all its style rows.
                    table.ForeignKey(
                        name: "FK_track_dj_style_profiles_tracks_track_id",
                        column: x => x.track_id,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored style row with the table.
            migrationBuilder.DropTable(
                name: "track_dj_style_profiles");
        }
    }
}
