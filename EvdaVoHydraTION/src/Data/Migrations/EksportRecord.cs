/*
 * Adds the export_records table to the SQLite schema and describes the complete entity model as EF
 * Core sees it once that step is applied. Up creates the table with its state check, its foreign
 * key to tracks and three indexes. Down drops the table again, taking its indexes and rows with
 * it. BuildTargetModel restates every entity, not just the new one. The state literals, the
 * active-state index filters and the column defaults appear in both Up and BuildTargetModel, so a
 * change in one must be copied exactly into the other.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace EvdaVo.HydraTION.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DownloaderDbContext))]
    [Migration("20261018070550_EksportRecord")]
    public class EksportRecord : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Creates the table in one statement, with its key, check and foreign key declared
            // inline, because SQLite cannot add constraints to an existing table afterwards.
            // export_id has no default, so the caller must supply a distinct text key.
            // alias_style_id, source_hash, target_hash and created_files have defaults, so an
            // insert that leaves them out still succeeds. created_at and updated_at are stored as
            // TEXT because SQLite has no date type, and nothing here sets either timestamp
            // automatically.
            migrationBuilder.CreateTable(
                name: "export_records",
                columns: table => new
                {
                    export_id = table.Column<string>(type: "TEXT", nullable: false),
                    track_id = table.Column<long>(type: "INTEGER", nullable: false),
                    target = table.Column<string>(type: "TEXT", nullable: false),
                    alias_style_id = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    location = table.Column<string>(type: "TEXT", nullable: false),
                    location_norm = table.Column<string>(type: "TEXT", nullable: false),
                    source_hash = table.Column<string>(type: "TEXT", nullable: false, defaultValue: ""),
                    source_audio_hash = table.Column<string>(type: "TEXT", nullable: true),
                    target_hash = table.Column<string>(type: "TEXT", nullable: false, defaultValue: ""),
                    target_audio_hash = table.Column<string>(type: "TEXT", nullable: true),
                    tag_rule_version = table.Column<string>(type: "TEXT", nullable: true),
                    tribase_track_id = table.Column<string>(type: "TEXT", nullable: true),
                    base_revision = table.Column<string>(type: "TEXT", nullable: true),
                    created_files = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "[]"),
                    previous_hydration_values = table.Column<string>(type: "TEXT", nullable: true),
                    decision = table.Column<string>(type: "TEXT", nullable: true),
                    state = table.Column<string>(type: "TEXT", nullable: false),
                    created_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    updated_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // export_id alone is the key, so the same track can be exported to the same
                    // target any number of times as separate rows. Only the two filtered unique
                    // indexes below limit that.
                    table.PrimaryKey("PK_export_records", x => x.export_id);
                    // Eight states are allowed. The first five are the ones both unique-index
                    // filters treat as active, and cancelled, failed and replaced are left out of
                    // both filters. SQLite compares these text literals with its default binary
                    // collation, so a value spelled in a different case fails the check just as an
                    // unknown word does.
                    table.CheckConstraint("CK_export_records_state", "state IN ('planned','copied','tagged','ready_for_import','needs_decision','cancelled','failed','replaced')");
                    // Restrict means a track that has any export record, in any state, cannot be
                    // deleted until its records are gone. Unlike the track children that cascade,
                    // export history is never wiped along with its track.
                    table.ForeignKey(
                        name: "FK_export_records_tracks_track_id",
                        column: x => x.track_id,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // A plain, non-unique index for reading a track's records per target and state.
            // Because SQLite can use a leading prefix of a composite index, it also serves lookups
            // by track_id alone or by track_id and target.
            migrationBuilder.CreateIndex(
                name: "idx_export_records_track_state",
                table: "export_records",
                columns: new[] { "track_id", "target", "state" });

            // Among active rows, at most one may share track, target, normalized location, alias
            // style and target hash. Worked case: take two rows for track 7 with the same target,
            // location_norm, alias style 0 and target hash, one 'planned' and one 'replaced'. Both
            // are accepted because only the planned row is in the index. Moving the replaced row
            // back to 'copied' would then fail on this index.
            migrationBuilder.CreateIndex(
                name: "ux_export_records_content_active",
                table: "export_records",
                columns: new[] { "track_id", "target", "location_norm", "alias_style_id", "target_hash" },
                unique: true,
                filter: "state IN ('planned','copied','tagged','ready_for_import','needs_decision')");

            // The place rule: among active rows, each normalized location on a target holds one
            // record per alias style, whatever the track or hash. A second track planned into the
            // same location_norm and alias style is rejected until the first record becomes
            // cancelled, failed or replaced. A different alias_style_id, say 1 instead of the
            // default 0, counts as a separate slot. The comparison uses location_norm, so two raw
            // locations that normalize to the same text collide even when location differs.
            migrationBuilder.CreateIndex(
                name: "ux_export_records_place_active",
                table: "export_records",
                columns: new[] { "target", "location_norm", "alias_style_id" },
                unique: true,
                filter: "state IN ('planned','copied','tagged','ready_for_import','needs_decision')");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table removes its indexes and every stored export record. Tracks are
            // untouched, and no other table references export_records, so no dependent rows block
            // the drop.
            migrationBuilder.DropTable(
                name: "export_records");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Sets a model annotation only and does not change the schema.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            // Entities are listed by fully qualified name in alphabetical order, each with its key
            // properties first and the rest sorted by name. All relationships come in a second
            // pass near the end, after every entity has been declared.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSession", b =>
                {
                    // Id has no HasColumnName, so its column is named Id, which is the
                    // principalColumn the tracks foreign key in Up points at. ValueGeneratedOnAdd
                    // on an INTEGER key lets SQLite assign the value on insert.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("BotVersion")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("bot_version");

                    b.Property<string>("CurrentFilters")
                        .HasColumnType("TEXT")
                        .HasColumnName("current_filters");

                    b.Property<string>("CurrentTarget")
                        .HasColumnType("TEXT")
                        .HasColumnName("current_target");

                    // An optional link to another row of the same table. Its relationship near the
                    // end uses Restrict, so a session that other sessions point to cannot be
                    // deleted while they still do.
                    b.Property<long?>("DerivedFromSessionId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("derived_from_session_id");

                    b.Property<string>("FiltersSnapshot")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("filters_snapshot");

                    // IndexSnapshotHash is required, indexed, and a foreign key to
                    // resolved_index_cache.content_hash. Every session must therefore name an
                    // existing cache entry, and that entry cannot be deleted while any session
                    // still uses it.
                    b.Property<string>("IndexSnapshotHash")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("index_snapshot_hash");

                    b.Property<string>("SessionDirectory")
                        .HasColumnType("TEXT")
                        .HasColumnName("session_directory");

                    b.Property<DateTimeOffset>("StartedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("started_at");

                    // Nullable link to a session template. Its relationship uses SetNull, so
                    // deleting the template clears this column instead of deleting the session.
                    b.Property<long?>("TemplateId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("template_id");

                    b.HasKey("Id");

                    b.HasIndex("DerivedFromSessionId");

                    b.HasIndex("IndexSnapshotHash");

                    b.HasIndex("TemplateId");

                    b.ToTable("download_sessions", (string)null);
                });

            // Edits refer to a session through SessionId and are removed by cascade when that
            // session is deleted.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSessionEdit", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Diff")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("diff");

                    b.Property<DateTimeOffset>("EditedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("edited_at");

                    b.Property<string>("Field")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("field");

                    b.Property<long>("SessionId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("session_id");

                    b.HasKey("Id");

                    b.HasIndex("SessionId");

                    b.ToTable("download_session_edits", (string)null, t =>
                        {
                            // Only 'target' or 'filters' are accepted in field. Any other value
                            // fails the insert or update.
                            t.HasCheckConstraint("CK_download_session_edits_field", "field IN ('target','filters')");
                        });
                });

            // Each property maps to the snake_case column created in Up; for example, LocationNorm
            // maps to location_norm.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.ExportRecord", b =>
                {
                    b.Property<string>("ExportId")
                        .HasColumnType("TEXT")
                        .HasColumnName("export_id");

                    // ValueGeneratedOnAdd together with a default of 0 makes EF Core leave the
                    // column out of an INSERT while the property still holds its CLR default, so
                    // the database default applies instead. Since both values are 0, an unset
                    // property and an explicit 0 produce the same row.
                    b.Property<int>("AliasStyleId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0)
                        .HasColumnName("alias_style_id");

                    b.Property<string>("BaseRevision")
                        .HasColumnType("TEXT")
                        .HasColumnName("base_revision");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    // Same pattern for a string: a null property is left out of the INSERT, and
                    // the row receives the literal text [], so the column is never null even for
                    // callers that never set it.
                    b.Property<string>("CreatedFiles")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("[]")
                        .HasColumnName("created_files");

                    b.Property<string>("Decision")
                        .HasColumnType("TEXT")
                        .HasColumnName("decision");

                    b.Property<string>("Location")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("location");

                    // LocationNorm is required and carries every uniqueness rule about place.
                    // Location keeps the raw value and takes part in no index.
                    b.Property<string>("LocationNorm")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("location_norm");

                    b.Property<string>("PreviousHydrationValues")
                        .HasColumnType("TEXT")
                        .HasColumnName("previous_hydration_values");

                    b.Property<string>("SourceAudioHash")
                        .HasColumnType("TEXT")
                        .HasColumnName("source_audio_hash");

                    // SourceHash is required with a default, as is TargetHash below. The
                    // audio-hash columns next to them are nullable and have no default, so a
                    // missing audio hash stays null.
                    b.Property<string>("SourceHash")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("")
                        .HasColumnName("source_hash");

                    // State has no default here or in Up, so every insert must supply one of the
                    // eight checked values.
                    b.Property<string>("State")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("state");

                    b.Property<string>("TagRuleVersion")
                        .HasColumnType("TEXT")
                        .HasColumnName("tag_rule_version");

                    b.Property<string>("Target")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("target");

                    b.Property<string>("TargetAudioHash")
                        .HasColumnType("TEXT")
                        .HasColumnName("target_audio_hash");

                    // TargetHash is part of the content index. Rows inserted without it all
                    // receive the same default, so they compare equal in that index.
                    b.Property<string>("TargetHash")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("")
                        .HasColumnName("target_hash");

                    // Required link to the tracks Id column, configured with Restrict in the
                    // relationship section.
                    b.Property<long>("TrackId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("track_id");

                    b.Property<string>("TribaseTrackId")
                        .HasColumnType("TEXT")
                        .HasColumnName("tribase_track_id");

                    b.Property<DateTimeOffset>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.HasKey("ExportId");

                    // Both unique indexes store their filter text verbatim. EF Core compares these
                    // strings when it diffs models, so even a whitespace change in a filter
                    // produces a new schema step that rebuilds the index.
                    b.HasIndex("TrackId", "Target", "LocationNorm", "AliasStyleId", "TargetHash")
                        .IsUnique()
                        .HasDatabaseName("ux_export_records_content_active")
                        .HasFilter("state IN ('planned','copied','tagged','ready_for_import','needs_decision')");

                    b.HasIndex("Target", "LocationNorm", "AliasStyleId")
                        .IsUnique()
                        .HasDatabaseName("ux_export_records_place_active")
                        .HasFilter("state IN ('planned','copied','tagged','ready_for_import','needs_decision')");

                    b.HasIndex("TrackId", "Target", "State")
                        .HasDatabaseName("idx_export_records_track_state");

                    b.ToTable("export_records", (string)null, t =>
                        {
                            t.HasCheckConstraint("CK_export_records_state", "state IN ('planned','copied','tagged','ready_for_import','needs_decision','cancelled','failed','replaced')");
                        });
                });

            // File operations are keyed by a caller-supplied text id with no value generation. No
            // relationship ties them to sessions or tracks; they connect to other data only
            // through the session_name and track_base_name text.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.FileOperation", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("DestinationPath")
                        .HasColumnType("TEXT")
                        .HasColumnName("destination_path");

                    b.Property<DateTimeOffset?>("FinishedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("finished_at");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("kind");

                    b.Property<string>("Note")
                        .HasColumnType("TEXT")
                        .HasColumnName("note");

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("path");

                    b.Property<string>("SessionName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("session_name");

                    b.Property<DateTimeOffset>("StartedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("started_at");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("state");

                    b.Property<string>("TrackBaseName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("track_base_name");

                    b.HasKey("Id");

                    // The index leads with session_name and track_base_name, so it serves lookups
                    // for one track within one session, optionally narrowed by state.
                    b.HasIndex("SessionName", "TrackBaseName", "State")
                        .HasDatabaseName("idx_file_operations_track_state");

                    b.ToTable("file_operations", (string)null, t =>
                        {
                            // Six states are accepted. destination_path and finished_at are
                            // nullable, so a row can be stored before either value is known.
                            t.HasCheckConstraint("CK_file_operations_state", "state IN ('planned','done','skipped_locked','failed','interrupted','missing')");
                        });
                });

            // Observations belong to a track and are removed with it by cascade. confidence is an
            // optional REAL, while provider and payload are required text.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.MetadataObservation", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<double?>("Confidence")
                        .HasColumnType("REAL")
                        .HasColumnName("confidence");

                    b.Property<DateTimeOffset>("ObservedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("observed_at");

                    b.Property<string>("Payload")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("payload");

                    b.Property<string>("Provider")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("provider");

                    b.Property<string>("ProviderRef")
                        .HasColumnType("TEXT")
                        .HasColumnName("provider_ref");

                    b.Property<long>("TrackId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("track_id");

                    b.HasKey("Id");

                    b.HasIndex("TrackId");

                    b.ToTable("metadata_observations", (string)null);
                });

            // Queue rows are removed by cascade along with their session. claimed_by and
            // heartbeat_utc are both nullable, so an unclaimed row simply leaves them null.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.QueueEntry", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("AddedAtUtc")
                        .HasColumnType("TEXT")
                        .HasColumnName("added_at_utc");

                    b.Property<string>("Artist")
                        .HasColumnType("TEXT")
                        .HasColumnName("artist");

                    b.Property<string>("ClaimedBy")
                        .HasColumnType("TEXT")
                        .HasColumnName("claimed_by");

                    b.Property<int?>("DurationMs")
                        .HasColumnType("INTEGER")
                        .HasColumnName("duration_ms");

                    b.Property<DateTimeOffset?>("HeartbeatUtc")
                        .HasColumnType("TEXT")
                        .HasColumnName("heartbeat_utc");

                    b.Property<int>("Position")
                        .HasColumnType("INTEGER")
                        .HasColumnName("position");

                    b.Property<long>("SessionId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("session_id");

                    b.Property<string>("SourcePlaylistName")
                        .HasColumnType("TEXT")
                        .HasColumnName("source_playlist_name");

                    b.Property<string>("SourcePlaylistUrl")
                        .HasColumnType("TEXT")
                        .HasColumnName("source_playlist_url");

                    b.Property<string>("SpotifyId")
                        .HasColumnType("TEXT")
                        .HasColumnName("spotify_id");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("title");

                    b.HasKey("Id");

                    // Speeds up reading a session's queue in position order, but the index is not
                    // unique, so two entries in one session may share a position.
                    b.HasIndex("SessionId", "Position")
                        .HasDatabaseName("idx_queue_entries_session_position");

                    b.ToTable("queue_entries", (string)null);
                });

            // Cache rows are keyed by their text content hash, so inserting the same hash twice
            // fails on the key. Sessions reference these rows with Restrict.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.ResolvedIndexCacheEntry", b =>
                {
                    b.Property<string>("ContentHash")
                        .HasColumnType("TEXT")
                        .HasColumnName("content_hash");

                    b.Property<string>("Positions")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("positions");

                    b.Property<DateTimeOffset>("ResolvedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("resolved_at");

                    b.HasKey("ContentHash");

                    b.ToTable("resolved_index_cache", (string)null);
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.SessionTemplate", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("Filters")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("filters");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    b.Property<string>("Target")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("target");

                    // target_kind becomes 'playlist' when the property is null on insert, and the
                    // check below limits it to 'playlist' or 'selection'.
                    b.Property<string>("TargetKind")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("playlist")
                        .HasColumnName("target_kind");

                    b.Property<DateTimeOffset>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.HasKey("Id");

                    b.ToTable("session_templates", (string)null, t =>
                        {
                            t.HasCheckConstraint("CK_session_templates_target_kind", "target_kind IN ('playlist','selection')");
                        });
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.Track", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<long?>("AcceptedSourceId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("accepted_source_id");

                    b.Property<string>("Artist")
                        .HasColumnType("TEXT")
                        .HasColumnName("artist");

                    // content_hash is a BLOB here, unlike the TEXT hashes on export records. Its
                    // filtered unique index lets any number of tracks have no hash while
                    // forbidding two tracks with the same bytes.
                    b.Property<byte[]>("ContentHash")
                        .HasColumnType("BLOB")
                        .HasColumnName("content_hash");

                    b.Property<int?>("DurationMs")
                        .HasColumnType("INTEGER")
                        .HasColumnName("duration_ms");

                    b.Property<DateTimeOffset?>("ExportedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("exported_at");

                    b.Property<string>("ManagerTrackId")
                        .HasColumnType("TEXT")
                        .HasColumnName("manager_track_id");

                    b.Property<string>("SpotifyId")
                        .HasColumnType("TEXT")
                        .HasColumnName("spotify_id");

                    // State becomes 'candidate' when left unset on insert, and the check below
                    // limits it to eight values.
                    b.Property<string>("State")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("candidate")
                        .HasColumnName("state");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("title");

                    b.HasKey("Id");

                    b.HasIndex("AcceptedSourceId");

                    b.HasIndex("ContentHash")
                        .IsUnique()
                        .HasDatabaseName("ux_tracks_content_hash")
                        .HasFilter("content_hash IS NOT NULL");

                    // The same filtered uniqueness applies to spotify_id: at most one track per
                    // non-null value, with null rows unrestricted.
                    b.HasIndex("SpotifyId")
                        .IsUnique()
                        .HasDatabaseName("ux_tracks_spotify_id")
                        .HasFilter("spotify_id IS NOT NULL");

                    b.ToTable("tracks", (string)null, t =>
                        {
                            t.HasCheckConstraint("CK_tracks_state", "state IN ('candidate','downloading','quarantine','rejected','accepted','tagged','exporting','exported')");
                        });
                });

            // One row per track and style, keyed on both columns. Rows are removed by cascade with
            // their track.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackDjStyleProfile", b =>
                {
                    b.Property<long>("TrackId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("track_id");

                    b.Property<string>("Style")
                        .HasColumnType("TEXT")
                        .HasColumnName("style");

                    b.Property<int?>("Energy")
                        .HasColumnType("INTEGER")
                        .HasColumnName("energy");

                    // A bool stored as INTEGER and written as 0 or 1, which is what the is_default
                    // = 1 filter on the index below relies on.
                    b.Property<bool>("IsDefault")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false)
                        .HasColumnName("is_default");

                    b.Property<int?>("Rate")
                        .HasColumnType("INTEGER")
                        .HasColumnName("rate");

                    b.Property<string>("SetTime")
                        .HasColumnType("TEXT")
                        .HasColumnName("set_time");

                    b.Property<int?>("Strength")
                        .HasColumnType("INTEGER")
                        .HasColumnName("strength");

                    b.HasKey("TrackId", "Style");

                    // Allows at most one default style per track. Worked case: with rows (track 3,
                    // style A, default) and (track 3, style B, not default), setting B to default
                    // fails until A is cleared. Non-default rows are unlimited.
                    b.HasIndex("TrackId")
                        .IsUnique()
                        .HasDatabaseName("idx_track_dj_style_profiles_default")
                        .HasFilter("is_default = 1");

                    b.ToTable("track_dj_style_profiles", (string)null, t =>
                        {
                            // Each scale is optional. When set, energy and strength must lie
                            // between 1 and 3 and rate between 1 and 5, so an energy of 0 or 4
                            // fails the write.
                            t.HasCheckConstraint("CK_track_dj_style_profiles_energy", "energy IS NULL OR energy BETWEEN 1 AND 3");

                            t.HasCheckConstraint("CK_track_dj_style_profiles_rate", "rate IS NULL OR rate BETWEEN 1 AND 5");

                            t.HasCheckConstraint("CK_track_dj_style_profiles_strength", "strength IS NULL OR strength BETWEEN 1 AND 3");
                        });
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackLock", b =>
                {
                    b.Property<string>("SessionName")
                        .HasColumnType("TEXT")
                        .HasColumnName("session_name");

                    b.Property<string>("TrackBaseName")
                        .HasColumnType("TEXT")
                        .HasColumnName("track_base_name");

                    b.Property<DateTimeOffset>("LockedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("locked_at");

                    // The composite key allows one lock per track base name per session, and a
                    // second insert for the same pair fails on the key. No relationship links
                    // locks to sessions or to file operations.
                    b.HasKey("SessionName", "TrackBaseName");

                    b.ToTable("track_locks", (string)null);
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackMetadataField", b =>
                {
                    b.Property<long>("TrackId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("track_id");

                    b.Property<string>("Field")
                        .HasColumnType("TEXT")
                        .HasColumnName("field");

                    b.Property<DateTimeOffset>("ApprovedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("approved_at");

                    // origin_id is optional and refers to a metadata observation. Nothing ties it
                    // to origin_kind, so any kind may be stored with or without an observation.
                    b.Property<long?>("OriginId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("origin_id");

                    b.Property<string>("OriginKind")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("origin_kind");

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("value");

                    b.Property<DateTimeOffset?>("WrittenAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("written_at");

                    // One stored value per track and field name. Changing a field must update the
                    // existing row, because a second insert with the same pair fails on the key.
                    b.HasKey("TrackId", "Field");

                    b.HasIndex("OriginId");

                    b.ToTable("track_metadata", (string)null, t =>
                        {
                            // origin_kind must be 'provider', 'analysis' or 'manual'. approved_at
                            // is required while written_at is nullable, so a row can be stored
                            // before any write time is recorded.
                            t.HasCheckConstraint("CK_track_metadata_origin_kind", "origin_kind IN ('provider','analysis','manual')");
                        });
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSource", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // attempts, like successes below, becomes 0 when left at the CLR default on
                    // insert. Both are plain columns, so incrementing them is up to whatever code
                    // updates the row.
                    b.Property<int>("Attempts")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0)
                        .HasColumnName("attempts");

                    b.Property<long?>("ExpectedBytes")
                        .HasColumnType("INTEGER")
                        .HasColumnName("expected_bytes");

                    b.Property<int?>("ExpectedDurationMs")
                        .HasColumnType("INTEGER")
                        .HasColumnName("expected_duration_ms");

                    b.Property<DateTimeOffset?>("ExtinguishedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("extinguished_at");

                    b.Property<string>("FilePath")
                        .HasColumnType("TEXT")
                        .HasColumnName("file_path");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("kind");

                    b.Property<DateTimeOffset?>("LastAttemptAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_attempt_at");

                    b.Property<DateTimeOffset?>("LastExtinguishedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_extinguished_at");

                    b.Property<string>("LastOutcome")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_outcome");

                    b.Property<DateTimeOffset?>("LastSuccessAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_success_at");

                    b.Property<string>("Locator")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("locator");

                    b.Property<long?>("SessionId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("session_id");

                    // State becomes 'candidate' when unset on insert, and the check below limits
                    // it to four values.
                    b.Property<string>("State")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("candidate")
                        .HasColumnName("state");

                    b.Property<int>("Successes")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0)
                        .HasColumnName("successes");

                    b.Property<long>("TrackId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("track_id");

                    b.HasKey("Id");

                    b.HasIndex("SessionId");

                    // Leads with track_id and then state, so it serves reading one track's sources
                    // in a given state.
                    b.HasIndex("TrackId", "State")
                        .HasDatabaseName("idx_src_try");

                    // Each locator is recorded once per track and kind. The same locator under
                    // another kind or another track is a separate row.
                    b.HasIndex("TrackId", "Kind", "Locator")
                        .IsUnique()
                        .HasDatabaseName("ux_track_sources_track_kind_locator");

                    b.ToTable("track_sources", (string)null, t =>
                        {
                            t.HasCheckConstraint("CK_track_sources_state", "state IN ('materialized','candidate','stale','dead')");
                        });
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSourceAttempt", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("AttemptedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("attempted_at");

                    b.Property<string>("Outcome")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("outcome");

                    b.Property<long>("SourceId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("source_id");

                    b.HasKey("Id");

                    // Indexing by source and then time supports reading or removing one source's
                    // attempts in order of age.
                    b.HasIndex("SourceId", "AttemptedAt")
                        .HasDatabaseName("idx_source_attempts_prune");

                    b.ToTable("track_source_attempts", (string)null);
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSession", b =>
                {
                    // A session that other sessions derive from cannot be deleted first; the
                    // derived sessions must be removed or unlinked before it.
                    b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                        .WithMany()
                        .HasForeignKey("DerivedFromSessionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Required and Restrict: a cache entry stays in place as long as any session
                    // references it.
                    b.HasOne("EvdaVo.HydraTION.Data.ResolvedIndexCacheEntry", null)
                        .WithMany()
                        .HasForeignKey("IndexSnapshotHash")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // SetNull: deleting a template clears TemplateId on its sessions, and the
                    // sessions themselves remain.
                    b.HasOne("EvdaVo.HydraTION.Data.SessionTemplate", null)
                        .WithMany()
                        .HasForeignKey("TemplateId")
                        .OnDelete(DeleteBehavior.SetNull);
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSessionEdit", b =>
                {
                    // Cascade: deleting a session removes its edit history with it.
                    b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.ExportRecord", b =>
                {
                    // ExportRecord's only relationship, matching the foreign key in Up: required,
                    // and Restrict rather than Cascade.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.MetadataObservation", b =>
                {
                    // Cascade: deleting a track also deletes its metadata observations.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.QueueEntry", b =>
                {
                    // Cascade: deleting a session also deletes its queue entries.
                    b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.Track", b =>
                {
                    // Track points at its accepted source while TrackSource points back at its
                    // track, so the two tables reference each other. Restrict here stops a source
                    // from being deleted while a track still names it as accepted.
                    b.HasOne("EvdaVo.HydraTION.Data.TrackSource", null)
                        .WithMany()
                        .HasForeignKey("AcceptedSourceId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackDjStyleProfile", b =>
                {
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackMetadataField", b =>
                {
                    // Restrict: an observation named as the origin of a stored field cannot be
                    // deleted until that field no longer references it.
                    b.HasOne("EvdaVo.HydraTION.Data.MetadataObservation", null)
                        .WithMany()
                        .HasForeignKey("OriginId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Cascade: deleting a track removes its stored metadata fields.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSource", b =>
                {
                    // Restrict: a download session that still has sources cannot be deleted, even
                    // though its queue entries and edits would cascade.
                    b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Cascade: deleting a track removes its sources.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSourceAttempt", b =>
                {
                    // Cascade: deleting a source removes its recorded attempts.
                    b.HasOne("EvdaVo.HydraTION.Data.TrackSource", null)
                        .WithMany()
                        .HasForeignKey("SourceId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });
#pragma warning restore 612, 618
        }
    }
}
