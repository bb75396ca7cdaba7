/*
 * Adds two nullable INTEGER columns to export_records for the exported file's size and its
 * modification time in UTC ticks, and drops both again on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EvdaVo.HydraTION.Data.Migrations {
    /// <summary>
    /// E21c: dokłada do export_records sygnaturę celu kopii — rozmiar i ticki mtime.
    /// </summary>
    public partial class E21cKopiaRozmiarMtime : Migration {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder) {
            // No default is given, so rows that already exist get NULL here until the application
            // writes a value.
            migrationBuilder.AddColumn<long>(
                name: "target_mtime_utc_ticks",
                table: "export_records",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "target_size",
                table: "export_records",
                type: "INTEGER",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder) {
            // Dropping the column discards any stored mtime values, so rolling back is lossy.
            migrationBuilder.DropColumn(
                name: "target_mtime_utc_ticks",
                table: "export_records");

            migrationBuilder.DropColumn(
                name: "target_size",
                table: "export_records");
        }
    }
}
