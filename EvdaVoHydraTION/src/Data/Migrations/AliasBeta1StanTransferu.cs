/*
 * Upgrades the SQLite schema in three ordered steps. Up adds a per-round transfers_failed count,
 * backfills it from each round's existing outcome, then creates pool_transfer_states with one row
 * per pool session and base name. The column must exist before the backfill UPDATE can run. Down
 * removes the table and then the column.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EvdaVo.HydraTION.Data.Migrations
{
    /// <inheritdoc />
    public partial class AliasBeta1StanTransferu : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite needs a default to add a non-null column to a table that already has rows, so
            // existing rounds start at 0.
            migrationBuilder.AddColumn<int>(
                name: "transfers_failed",
                table: "pool_rounds",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // A round with outcome 'transfer_failed' and count 0 becomes 1; 'no_match' and
            // 'downloaded' rounds stay 0, and nonzero counts are left as they are.
            migrationBuilder.Sql(
                "UPDATE pool_rounds SET transfers_failed = 1 WHERE outcome = 'transfer_failed' AND transfers_failed = 0;");

            migrationBuilder.CreateTable(
                name: "pool_transfer_states",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    pool_session_id = table.Column<long>(type: "INTEGER", nullable: false),
                    base_name = table.Column<string>(type: "TEXT", nullable: false),
                    counter_from = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    state_since = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    q = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_pool_transfer_states", x => x.id);
                    // Restrict blocks deleting a pool session while transfer-state rows still
                    // point to it.
                    table.ForeignKey(
                        name: "FK_pool_transfer_states_pool_sessions_pool_session_id",
                        column: x => x.pool_session_id,
                        principalTable: "pool_sessions",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Allows at most one row per session and base name, so a second insert for the same
            // pair fails.
            migrationBuilder.CreateIndex(
                name: "IX_pool_transfer_states_pool_session_id_base_name",
                table: "pool_transfer_states",
                columns: new[] { "pool_session_id", "base_name" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "pool_transfer_states");

            // Dropping the column discards stored counts; reapplying Up restores only 1 for rounds
            // whose outcome is 'transfer_failed'.
            migrationBuilder.DropColumn(
                name: "transfers_failed",
                table: "pool_rounds");
        }
    }
}
