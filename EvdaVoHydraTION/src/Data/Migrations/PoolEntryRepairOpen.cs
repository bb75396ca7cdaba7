/*
 * Adds a non-null boolean repair_open column to pool_entries on upgrade and removes it on
 * downgrade, so Up and Down mirror each other.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EvdaVo.HydraTION.Data.Migrations
{
    /// <inheritdoc />
    public partial class PoolEntryRepairOpen : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite stores the flag as INTEGER, and the false default fills existing rows so the
            // column can be added as non-nullable.
            migrationBuilder.AddColumn<bool>(
                name: "repair_open",
                table: "pool_entries",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards every stored flag, so a downgrade then upgrade resets all entries
            // to false.
            migrationBuilder.DropColumn(
                name: "repair_open",
                table: "pool_entries");
        }
    }
}
