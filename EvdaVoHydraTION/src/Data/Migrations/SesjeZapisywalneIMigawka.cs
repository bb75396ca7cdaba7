/*
 * Sets up SQLite storage for download sessions: a cache of resolved positions keyed by content
 * hash, reusable session templates, the sessions themselves, and a log of edits made to each
 * session. Up creates the two tables that others point at first, then the tables that reference
 * them, and finally an index on each foreign-key column. Down drops the same tables in the reverse
 * dependency order, so no table is removed while a table that references it still exists.
 * Date-time offsets are declared as TEXT columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EvdaVo.HydraTION.Data.Migrations
{
    /// <inheritdoc />
    public partial class SesjeZapisywalneIMigawka : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This table has no surrogate key: the content hash string itself is the primary key,
            // so each hash maps to at most one positions row, and download_sessions can reference
            // the hash directly.
            migrationBuilder.CreateTable(
                name: "resolved_index_cache",
                columns: table => new
                {
                    content_hash = table.Column<string>(type: "TEXT", nullable: false),
                    positions = table.Column<string>(type: "TEXT", nullable: false),
                    resolved_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_resolved_index_cache", x => x.content_hash);
                });

            // Must exist before download_sessions, whose template_id foreign key targets this
            // table's Id.
            migrationBuilder.CreateTable(
                name: "session_templates",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    name = table.Column<string>(type: "TEXT", nullable: false),
                    target_kind = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "playlist"),
                    target = table.Column<string>(type: "TEXT", nullable: false),
                    filters = table.Column<string>(type: "TEXT", nullable: false),
                    created_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    updated_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_session_templates", x => x.Id);
                    // Allows only 'playlist' or 'selection' as target_kind; the column default
                    // 'playlist' passes this check when an insert leaves the value out.
                    table.CheckConstraint("CK_session_templates_target_kind", "target_kind IN ('playlist','selection')");
                });

            // Created third because its foreign keys point to resolved_index_cache, to
            // session_templates and to this table itself.
            migrationBuilder.CreateTable(
                name: "download_sessions",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    template_id = table.Column<long>(type: "INTEGER", nullable: true),
                    started_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    bot_version = table.Column<string>(type: "TEXT", nullable: false),
                    index_snapshot_hash = table.Column<string>(type: "TEXT", nullable: false),
                    filters_snapshot = table.Column<string>(type: "TEXT", nullable: false),
                    current_target = table.Column<string>(type: "TEXT", nullable: true),
                    current_filters = table.Column<string>(type: "TEXT", nullable: true),
                    derived_from_session_id = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_download_sessions", x => x.Id);
                    // This is a self-reference that links a session to the one it was derived
                    // from; Restrict declares that a session cannot be deleted while another
                    // session names it as its source.
                    table.ForeignKey(
                        name: "FK_download_sessions_download_sessions_derived_from_session_id",
                        column: x => x.derived_from_session_id,
                        principalTable: "download_sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // index_snapshot_hash is non-nullable, so every session must name an existing
                    // cache row, and Restrict blocks deleting that cache row while any session
                    // still uses it.
                    table.ForeignKey(
                        name: "FK_download_sessions_resolved_index_cache_index_snapshot_hash",
                        column: x => x.index_snapshot_hash,
                        principalTable: "resolved_index_cache",
                        principalColumn: "content_hash",
                        onDelete: ReferentialAction.Restrict);
                    // SetNull clears template_id when its template is deleted and keeps the
                    // session row; this needs template_id to be nullable, as it is declared above.
                    table.ForeignKey(
                        name: "FK_download_sessions_session_templates_template_id",
                        column: x => x.template_id,
                        principalTable: "session_templates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            migrationBuilder.CreateTable(
                name: "download_session_edits",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    session_id = table.Column<long>(type: "INTEGER", nullable: false),
                    edited_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    field = table.Column<string>(type: "TEXT", nullable: false),
                    diff = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_download_session_edits", x => x.Id);
                    // Each edit row must name 'target' or 'filters' as the changed field; any
                    // other value is rejected by this check.
                    table.CheckConstraint("CK_download_session_edits_field", "field IN ('target','filters')");
                    // Cascade deletes all of a session's edit rows together with the session.
                    table.ForeignKey(
                        name: "FK_download_session_edits_download_sessions_session_id",
                        column: x => x.session_id,
                        principalTable: "download_sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each foreign-key column gets its own index, so looking up the rows that point to a
            // given session, template or hash does not need a full table scan.
            migrationBuilder.CreateIndex(
                name: "IX_download_session_edits_session_id",
                table: "download_session_edits",
                column: "session_id");

            migrationBuilder.CreateIndex(
                name: "IX_download_sessions_derived_from_session_id",
                table: "download_sessions",
                column: "derived_from_session_id");

            migrationBuilder.CreateIndex(
                name: "IX_download_sessions_index_snapshot_hash",
                table: "download_sessions",
                column: "index_snapshot_hash");

            migrationBuilder.CreateIndex(
                name: "IX_download_sessions_template_id",
                table: "download_sessions",
                column: "template_id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Edits are dropped first because they reference download_sessions, and sessions come
            // next because they reference the two remaining tables.
            migrationBuilder.DropTable(
                name: "download_session_edits");

            migrationBuilder.DropTable(
                name: "download_sessions");

            // Neither of these last two tables references another, so their relative order does
            // not matter once download_sessions is gone.
            migrationBuilder.DropTable(
                name: "resolved_index_cache");

            migrationBuilder.DropTable(
                name: "session_templates");
        }
    }
}
