/*
 * Up replaces the plain index on pool_aliases (pool_entry_id, position) with a unique one under
 * the same name. It also adds a nullable transfer_failed_at timestamp and limits position to 1–3.
 * It then creates pool_alias_prompts, which holds one row per pool session and base name, with a
 * state of waiting, deferred or muted. Down undoes these steps in reverse order: it drops the
 * prompt table first and restores the plain index last.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EvdaVo.HydraTION.Data.Migrations
{
    /// <inheritdoc />
    public partial class AliasGamma1aProsbyIAliasy : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropped so the same name can be recreated below as a unique index.
            migrationBuilder.DropIndex(
                name: "IX_pool_aliases_pool_entry_id_position",
                table: "pool_aliases");

            // Nullable, so existing aliases start with null.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "transfer_failed_at",
                table: "pool_aliases",
                type: "TEXT",
                nullable: true);

            migrationBuilder.CreateTable(
                name: "pool_alias_prompts",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    pool_session_id = table.Column<long>(type: "INTEGER", nullable: false),
                    base_name = table.Column<string>(type: "TEXT", nullable: false),
                    state = table.Column<string>(type: "TEXT", nullable: false),
                    since = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_pool_alias_prompts", x => x.id);
                    // In SQLite, IN compares strings case-sensitively by default, so a value such
                    // as 'Waiting' is rejected.
                    table.CheckConstraint("CK_pool_alias_prompts_state", "state IN ('waiting','deferred','muted')");
                    // With Restrict, a pool session that still has prompts cannot be deleted until
                    // its prompts are removed.
                    table.ForeignKey(
                        name: "FK_pool_alias_prompts_pool_sessions_pool_session_id",
                        column: x => x.pool_session_id,
                        principalTable: "pool_sessions",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Existing duplicate (pool_entry_id, position) pairs make this step fail.
            migrationBuilder.CreateIndex(
                name: "IX_pool_aliases_pool_entry_id_position",
                table: "pool_aliases",
                columns: new[] { "pool_entry_id", "position" },
                unique: true);

            // Together with the unique index, this gives each pool entry at most three aliases, at
            // positions 1, 2 and 3.
            migrationBuilder.AddCheckConstraint(
                name: "CK_pool_aliases_position",
                table: "pool_aliases",
                sql: "position BETWEEN 1 AND 3");

            // A second prompt for the same session and base name fails, so a state change must
            // update the existing row.
            migrationBuilder.CreateIndex(
                name: "IX_pool_alias_prompts_pool_session_id_base_name",
                table: "pool_alias_prompts",
                columns: new[] { "pool_session_id", "base_name" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // No other table references prompts, so this table can be dropped first.
            migrationBuilder.DropTable(
                name: "pool_alias_prompts");

            migrationBuilder.DropIndex(
                name: "IX_pool_aliases_pool_entry_id_position",
                table: "pool_aliases");

            migrationBuilder.DropCheckConstraint(
                name: "CK_pool_aliases_position",
                table: "pool_aliases");

            migrationBuilder.DropColumn(
                name: "transfer_failed_at",
                table: "pool_aliases");

            // Recreated without uniqueness, so duplicate positions are allowed again.
            migrationBuilder.CreateIndex(
                name: "IX_pool_aliases_pool_entry_id_position",
                table: "pool_aliases",
                columns: new[] { "pool_entry_id", "position" });
        }
    }
}
