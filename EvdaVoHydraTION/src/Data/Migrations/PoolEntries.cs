/*
 * Adds two tables to the SQLite database, pool_sessions and pool_entries, and records the whole
 * entity model as it stands once that step has run. Up creates pool_sessions first because
 * pool_entries references it, then creates pool_entries, which also points at the existing tracks
 * table, and finally adds the indexes. Down drops the two tables in the reverse order.
 * BuildTargetModel changes no schema. It declares every entity's columns, keys, indexes and check
 * constraints in one pass, then all foreign keys in a second pass, so every relationship names an
 * entity already declared.
 */
namespace EvdaVo.HydraTION.Data.Migrations;

using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

    /// <inheritdoc />
    [DbContext(typeof(DownloaderDbContext))]
    [Migration("20261120050533_PoolEntries")]
    public class PoolEntries : Migration
    {
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each pool session is identified by a unique folder_key (see the index at the end of Up).
        // The Sqlite:Autoincrement annotation makes SQLite hand out ids that are never reused
        // after a row is deleted. Both seeded_at and seeded_from are nullable, so a session can
        // exist before any seeding is recorded.
        migrationBuilder.CreateTable(
            name: "pool_sessions",
            columns: table => new
            {
                id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                folder_key = table.Column<string>(type: "TEXT", nullable: false),
                folder_name = table.Column<string>(type: "TEXT", nullable: false),
                seeded_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                seeded_from = table.Column<string>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                // Only the id is the primary key. folder_key gets its own unique index further
                // down, rather than being the key, so entries refer to sessions by the numeric id.
                table.PrimaryKey("PK_pool_sessions", x => x.id);
            });

        // The three *_edited flags are INTEGER 0/1 columns, non-null and without a database
        // default, so a raw INSERT that omits them fails, while EF always writes the CLR bool.
        // definition_version is the only column here with a default (1). added_at is required, and
        // disabled_at, track_id, spotify_id, artist and duration_ms may all be null.
        migrationBuilder.CreateTable(
            name: "pool_entries",
            columns: table => new
            {
                id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                pool_session_id = table.Column<long>(type: "INTEGER", nullable: false),
                position = table.Column<int>(type: "INTEGER", nullable: false),
                spotify_id = table.Column<string>(type: "TEXT", nullable: true),
                title = table.Column<string>(type: "TEXT", nullable: false),
                artist = table.Column<string>(type: "TEXT", nullable: true),
                duration_ms = table.Column<int>(type: "INTEGER", nullable: true),
                source = table.Column<string>(type: "TEXT", nullable: false),
                disabled_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                title_edited = table.Column<bool>(type: "INTEGER", nullable: false),
                artist_edited = table.Column<bool>(type: "INTEGER", nullable: false),
                duration_edited = table.Column<bool>(type: "INTEGER", nullable: false),
                definition_version = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                track_id = table.Column<long>(type: "INTEGER", nullable: true),
                added_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                // The surrogate id stays stable when an entry's position changes or its track link
                // is set or cleared, since neither of those columns is part of the key.
                table.PrimaryKey("PK_pool_entries", x => x.id);
                // SQLite compares these IN values with its default binary collation, so the match
                // is case-sensitive. For example, 'manual' is accepted but 'Manual' makes the
                // insert or update fail. The same constraint text is repeated in BuildTargetModel
                // and must stay identical there.
                table.CheckConstraint("CK_pool_entries_source", "source IN ('spotify','manual','csv')");
                // Restrict means the database refuses to delete a pool_sessions row while any
                // entry still points at it. Removing a pool therefore requires deleting its
                // entries first, in the same order Down uses for the tables.
                table.ForeignKey(
                    name: "FK_pool_entries_pool_sessions_pool_session_id",
                    column: x => x.pool_session_id,
                    principalTable: "pool_sessions",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_pool_entries_tracks_track_id",
                    column: x => x.track_id,
                    principalTable: "tracks",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.SetNull);
            });

        // This index serves lookups and ordering of one pool's entries by position. It is not
        // unique, so the schema itself does not stop two entries of the same pool from sharing a
        // position value; keeping positions distinct rests with the code that writes them.
        migrationBuilder.CreateIndex(
            name: "IX_pool_entries_pool_session_id_position",
            table: "pool_entries",
            columns: new[] { "pool_session_id", "position" });

        // The filter keeps rows without a spotify_id out of the index entirely. For example, pool
        // 3 can hold the id 'abc' only once, pool 4 can hold 'abc' as well, and any number of
        // 'manual' or 'csv' entries with a null spotify_id fit in either pool.
        migrationBuilder.CreateIndex(
            name: "IX_pool_entries_pool_session_id_spotify_id",
            table: "pool_entries",
            columns: new[] { "pool_session_id", "spotify_id" },
            filter: "spotify_id IS NOT NULL",
            unique: true);

        // This plain index on the nullable track_id lets the database find the entries to null out
        // when a track is deleted, and lets lookups from a track back to its pool entries avoid a
        // full scan.
        migrationBuilder.CreateIndex(
            name: "IX_pool_entries_track_id",
            table: "pool_entries",
            column: "track_id");

        // The unique folder_key allows at most one pool per key. folder_name has no index, so two
        // pools may carry the same display name as long as their keys differ.
        migrationBuilder.CreateIndex(
            name: "IX_pool_sessions_folder_key",
            table: "pool_sessions",
            column: "folder_key",
            unique: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // pool_entries has to go first. Its foreign key to pool_sessions would otherwise block
        // dropping the parent while child rows still reference it.
        migrationBuilder.DropTable(
            name: "pool_entries");

        // Dropping the tables also drops their indexes and constraints, so Down needs no separate
        // DropIndex calls.
        migrationBuilder.DropTable(
            name: "pool_sessions");
    }

    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        // The annotation records which EF Core release produced this model description, as part of
        // the model metadata rather than as part of any table.
        modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

        // Each removal row records one file taken out of an archived session, including where it
        // went when moved to trash. The row is linked to its session only by the session_name
        // text, because there is no foreign key to session_archive.
        modelBuilder.Entity("EvdaVo.HydraTION.Data.ArchiveRemoval", b =>
            {
                // The key is TEXT with no value generation declared, so every row needs its id
                // assigned before it is inserted.
                b.Property<string>("Id").HasColumnType("TEXT").HasColumnName("id");

                b.Property<string>("FileName").IsRequired().HasColumnType("TEXT").HasColumnName("file_name");

                b.Property<string>("Method").IsRequired().HasColumnType("TEXT").HasColumnName("method");

                b.Property<DateTimeOffset>("ModifiedAt").HasColumnType("TEXT").HasColumnName("modified_at");

                b.Property<DateTimeOffset>("RemovedAt").HasColumnType("TEXT").HasColumnName("removed_at");

                b.Property<string>("SessionName").IsRequired().HasColumnType("TEXT").HasColumnName("session_name");

                b.Property<long>("Size").HasColumnType("INTEGER").HasColumnName("size");

                b.Property<string>("TrackBaseName").IsRequired().HasColumnType("TEXT").HasColumnName("track_base_name");

                // trashed_path is the only nullable path here. It goes with the 'trash' method,
                // while a 'permanent' or 'unknown' removal has no location to store.
                b.Property<string>("TrashedPath").HasColumnType("TEXT").HasColumnName("trashed_path");

                b.HasKey("Id");

                // This index supports listing all removals for one session name, and it is not
                // unique because a session can lose many files.
                b.HasIndex("SessionName");

                b.ToTable("session_archive_removals", t =>
                    {
                        // Any method value outside these three lowercase strings makes the write
                        // fail, with the same case-sensitive matching as the pool source check.
                        t.HasCheckConstraint("CK_session_archive_removals_method", "method IN ('trash','permanent','unknown')");
                    });
            });

        // A download session ties a run to a resolved index snapshot, an optional template and
        // optionally the session it was derived from. The relationships for these links are
        // declared in the second half of this method.
        modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSession", b =>
            {
                // Unlike the pool tables, this Id has no column name, so its column is named "Id".
                // Other tables that reference it must use that exact spelling.
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<string>("BotVersion")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("bot_version");

                // current_target and current_filters are nullable, while filters_snapshot is
                // required. This lets the live values be changed or cleared without losing what
                // the session started with; the edit history is kept in download_session_edits.
                b.Property<string>("CurrentFilters")
                    .HasColumnType("TEXT")
                    .HasColumnName("current_filters");

                b.Property<string>("CurrentTarget")
                    .HasColumnType("TEXT")
                    .HasColumnName("current_target");

                b.Property<long?>("DerivedFromSessionId")
                    .HasColumnType("INTEGER")
                    .HasColumnName("derived_from_session_id");

                b.Property<string>("FiltersSnapshot")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("filters_snapshot");

                // The required index_snapshot_hash doubles as a foreign key to
                // resolved_index_cache.content_hash, so a session cannot be inserted before its
                // cache row exists.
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

                b.Property<long?>("TemplateId")
                    .HasColumnType("INTEGER")
                    .HasColumnName("template_id");

                b.HasKey("Id");

                // Each of the three nullable or foreign-key columns gets a plain index so that the
                // Restrict and SetNull checks, and reverse lookups, can find referencing sessions
                // quickly.
                b.HasIndex("DerivedFromSessionId");

                b.HasIndex("IndexSnapshotHash");

                b.HasIndex("TemplateId");

                // The (string)null argument fills the schema parameter of ToTable; the cast
                // selects that overload over the one that takes a table-builder callback. SQLite
                // has no schemas in any case.
                b.ToTable("download_sessions", (string)null);
            });

        // Every edit belongs to exactly one session, and the cascade declared below deletes a
        // session's edits together with the session.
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

                b.ToTable("download_session_edits", t =>
                    {
                        // Edits are limited to the two mutable session values, 'target' and
                        // 'filters'; any other field name fails the check.
                        t.HasCheckConstraint("CK_download_session_edits_field", "field IN ('target','filters')");
                    });
            });

        // Export records use a caller-supplied TEXT key, export_id, and point at a required track.
        // Their state column drives the two partial unique indexes declared below.
        modelBuilder.Entity("EvdaVo.HydraTION.Data.ExportRecord", b =>
            {
                b.Property<string>("ExportId")
                    .HasColumnType("TEXT")
                    .HasColumnName("export_id");

                // With ValueGeneratedOnAdd and a default equal to the CLR default of 0, EF leaves
                // the column out of the insert when the value is 0, and the database writes the
                // same 0.
                b.Property<int>("AliasStyleId")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasColumnName("alias_style_id")
                    .HasDefaultValue(0);

                b.Property<string>("BaseRevision")
                    .HasColumnType("TEXT")
                    .HasColumnName("base_revision");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("created_at");

                // A null CreatedFiles is not sent on insert, so the database stores the text '[]'
                // instead; reading code can rely on a non-null value after the row is saved.
                b.Property<string>("CreatedFiles")
                    .IsRequired()
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT")
                    .HasColumnName("created_files")
                    .HasDefaultValue("[]");

                b.Property<string>("Decision")
                    .HasColumnType("TEXT")
                    .HasColumnName("decision");

                b.Property<string>("Location")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("location");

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

                // source_hash and target_hash both fall back to an empty string, so the non-null
                // target_hash can always take part in the content index below, even before a hash
                // is computed.
                b.Property<string>("SourceHash")
                    .IsRequired()
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT")
                    .HasColumnName("source_hash")
                    .HasDefaultValue("");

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

                b.Property<string>("TargetHash")
                    .IsRequired()
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT")
                    .HasColumnName("target_hash")
                    .HasDefaultValue("");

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

                // The filter leaves out rows in 'cancelled', 'failed' or 'replaced'. For example,
                // while one export to a given target, location_norm and alias_style_id is
                // 'copied', a second active one for the same place is refused. Once the first
                // becomes 'failed', a new 'planned' row for that place is accepted.
                b.HasIndex("Target", "LocationNorm", "AliasStyleId")
                    .IsUnique()
                    .HasDatabaseName("ux_export_records_place_active")
                    .HasFilter("state IN ('planned','copied','tagged','ready_for_import','needs_decision')");

                // This non-unique index covers queries that fetch one track's exports for a
                // target, filtered by state, in key order.
                b.HasIndex("TrackId", "Target", "State")
                    .HasDatabaseName("idx_export_records_track_state");

                // The content index adds track_id and target_hash to the place columns. It is a
                // superset of the place index's columns with the same filter, so any two active
                // rows it would reject are already rejected by the place index.
                b.HasIndex("TrackId", "Target", "LocationNorm", "AliasStyleId", "TargetHash")
                    .IsUnique()
                    .HasDatabaseName("ux_export_records_content_active")
                    .HasFilter("state IN ('planned','copied','tagged','ready_for_import','needs_decision')");

                b.ToTable("export_records", t =>
                    {
                        // The check lists the five active states from the index filters plus the
                        // three terminal ones. A new state has to be added here and, if it counts
                        // as active, to both index filters as well.
                        t.HasCheckConstraint("CK_export_records_state", "state IN ('planned','copied','tagged','ready_for_import','needs_decision','cancelled','failed','replaced')");
                    });
            });

        // File operations track one filesystem action per row with a caller-supplied TEXT id. They
        // are tied to session and track only by the session_name and track_base_name text, because
        // there are no foreign keys.
        modelBuilder.Entity("EvdaVo.HydraTION.Data.FileOperation", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("TEXT")
                    .HasColumnName("id");

                b.Property<string>("DestinationPath")
                    .HasColumnType("TEXT")
                    .HasColumnName("destination_path");

                // finished_at is the only nullable timestamp, so a row can be written when the
                // operation starts and completed later.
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

                // The index order lets a query for one session and track base name, optionally
                // narrowed by state, read a contiguous range.
                b.HasIndex("SessionName", "TrackBaseName", "State")
                    .HasDatabaseName("idx_file_operations_track_state");

                b.ToTable("file_operations", t =>
                    {
                        // Operation states are checked case-sensitively against these six values;
                        // 'interrupted' and 'missing' are stored states of their own.
                        t.HasCheckConstraint("CK_file_operations_state", "state IN ('planned','done','skipped_locked','failed','interrupted','missing')");
                    });
            });

        // Observations are raw provider payloads per track. An approved field in track_metadata
        // can name one of them as its origin.
        modelBuilder.Entity("EvdaVo.HydraTION.Data.MetadataObservation", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                // confidence is a nullable REAL, so an observation can be stored with no score.
                // When a score is present, nothing in the schema limits its range.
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

        // This entity description has to match the columns, indexes and constraint that Up creates
        // for pool_entries. A mismatch would make the next model comparison produce spurious
        // changes.
        modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolEntry", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasColumnName("id");

                b.Property<DateTimeOffset>("AddedAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("added_at");

                b.Property<string>("Artist")
                    .HasColumnType("TEXT")
                    .HasColumnName("artist");

                b.Property<bool>("ArtistEdited")
                    .HasColumnType("INTEGER")
                    .HasColumnName("artist_edited");

                // Because DefinitionVersion is an int, EF treats 0 as not set. An entry saved with
                // 0 is inserted without the column and stored as 1, so 0 can never be persisted
                // through EF.
                b.Property<int>("DefinitionVersion")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasColumnName("definition_version")
                    .HasDefaultValue(1);

                // disabled_at is a nullable timestamp, so an entry can carry a disabled time
                // without being deleted; nothing in the schema links it to position or track_id.
                b.Property<DateTimeOffset?>("DisabledAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("disabled_at");

                b.Property<bool>("DurationEdited")
                    .HasColumnType("INTEGER")
                    .HasColumnName("duration_edited");

                b.Property<int?>("DurationMs")
                    .HasColumnType("INTEGER")
                    .HasColumnName("duration_ms");

                b.Property<long>("PoolSessionId")
                    .HasColumnType("INTEGER")
                    .HasColumnName("pool_session_id");

                b.Property<int>("Position")
                    .HasColumnType("INTEGER")
                    .HasColumnName("position");

                b.Property<string>("Source")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("source");

                b.Property<string>("SpotifyId")
                    .HasColumnType("TEXT")
                    .HasColumnName("spotify_id");

                b.Property<string>("Title")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("title");

                b.Property<bool>("TitleEdited")
                    .HasColumnType("INTEGER")
                    .HasColumnName("title_edited");

                // TrackId is the optional link to a downloaded track, matching the SetNull
                // relationship declared further down.
                b.Property<long?>("TrackId")
                    .HasColumnType("INTEGER")
                    .HasColumnName("track_id");

                b.HasKey("Id");

                b.HasIndex("TrackId");

                b.HasIndex("PoolSessionId", "Position");

                // In the model this index keeps EF's default name, which matches the
                // IX_pool_entries_pool_session_id_spotify_id name given explicitly in Up.
                b.HasIndex("PoolSessionId", "SpotifyId")
                    .IsUnique()
                    .HasFilter("spotify_id IS NOT NULL");

                b.ToTable("pool_entries", t =>
                    {
                        t.HasCheckConstraint("CK_pool_entries_source", "source IN ('spotify','manual','csv')");
                    });
            });

        // Pool sessions hold no foreign keys themselves; entries point to them.
        modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolSession", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasColumnName("id");

                b.Property<string>("FolderKey")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("folder_key");

                b.Property<string>("FolderName")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("folder_name");

                b.Property<DateTimeOffset?>("SeededAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("seeded_at");

                b.Property<string>("SeededFrom")
                    .HasColumnType("TEXT")
                    .HasColumnName("seeded_from");

                b.HasKey("Id");

                // This corresponds to the unique IX_pool_sessions_folder_key index created in Up.
                // Saving a second session with an existing folder key fails with a constraint
                // error.
                b.HasIndex("FolderKey")
                    .IsUnique();

                b.ToTable("pool_sessions", (string)null);
            });

        // Queue entries are ordered per download session. claimed_by and heartbeat_utc are
        // nullable, so an entry can sit unclaimed with both empty.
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

                // As with pool entries, the session-and-position index is not unique, so the
                // schema allows repeated positions within one session.
                b.HasIndex("SessionId", "Position")
                    .HasDatabaseName("idx_queue_entries_session_position");

                b.ToTable("queue_entries", (string)null);
            });

        // The cache is keyed by content hash, and positions is stored as a single required TEXT
        // value. Sessions reference rows here through index_snapshot_hash.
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

        // The archive keeps one row per session name, the primary key, so archiving the same name
        // twice conflicts unless the existing row is updated.
        modelBuilder.Entity("EvdaVo.HydraTION.Data.SessionArchiveEntry", b =>
            {
                b.Property<string>("SessionName")
                    .HasColumnType("TEXT")
                    .HasColumnName("session_name");

                b.Property<DateTimeOffset>("ArchivedAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("archived_at");

                b.Property<string>("DirectoryName")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("directory_name");

                b.HasKey("SessionName");

                b.ToTable("session_archive", (string)null);
            });

        // Templates store a name, target and filters that sessions can reference through
        // template_id.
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

                // A template saved with a null TargetKind gets 'playlist' from the database
                // default; the only other allowed value is 'selection'.
                b.Property<string>("TargetKind")
                    .IsRequired()
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT")
                    .HasColumnName("target_kind")
                    .HasDefaultValue("playlist");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("updated_at");

                b.HasKey("Id");

                b.ToTable("session_templates", t =>
                    {
                        t.HasCheckConstraint("CK_session_templates_target_kind", "target_kind IN ('playlist','selection')");
                    });
            });

        // Tracks are the central table. Sources, observations, metadata, style profiles and
        // exports hang off them, and pool entries link to them optionally.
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

                // content_hash is a BLOB, so lookups and uniqueness compare raw bytes rather than
                // text.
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

                // A track inserted without a state starts as 'candidate', the first value in the
                // state check below.
                b.Property<string>("State")
                    .IsRequired()
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT")
                    .HasColumnName("state")
                    .HasDefaultValue("candidate");

                b.Property<string>("Title")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("title");

                b.HasKey("Id");

                b.HasIndex("AcceptedSourceId");

                // The filter lets any number of tracks exist without a content hash, but no two
                // hashed tracks may share the same bytes.
                b.HasIndex("ContentHash")
                    .IsUnique()
                    .HasDatabaseName("ux_tracks_content_hash")
                    .HasFilter("content_hash IS NOT NULL");

                // Across the whole table a non-null spotify_id belongs to at most one track. Pool
                // entries only enforce this per pool, so several pools can list the same id that
                // maps to one track.
                b.HasIndex("SpotifyId")
                    .IsUnique()
                    .HasDatabaseName("ux_tracks_spotify_id")
                    .HasFilter("spotify_id IS NOT NULL");

                b.ToTable("tracks", t =>
                    {
                        // Track states are checked case-sensitively against these eight values.
                        // This set is separate from the source states, even though both default to
                        // 'candidate'.
                        t.HasCheckConstraint("CK_tracks_state", "state IN ('candidate','downloading','quarantine','rejected','accepted','tagged','exporting','exported')");
                    });
            });

        // Style profiles rate a track per style, with optional energy, rate and strength scores.
        // At most one profile per track is marked default.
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

                b.Property<bool>("IsDefault")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasColumnName("is_default")
                    .HasDefaultValue(false);

                b.Property<int?>("Rate")
                    .HasColumnType("INTEGER")
                    .HasColumnName("rate");

                b.Property<string>("SetTime")
                    .HasColumnType("TEXT")
                    .HasColumnName("set_time");

                b.Property<int?>("Strength")
                    .HasColumnType("INTEGER")
                    .HasColumnName("strength");

                // The composite key allows one profile per track and style. For example, track 7
                // can have one 'house' row and one 'techno' row, but not two 'house' rows.
                b.HasKey("TrackId", "Style");

                // Only rows with is_default = 1 enter this unique index. Track 7 can therefore
                // have its 'house' profile marked default, but setting 'techno' to 1 fails until
                // 'house' is set back to 0.
                b.HasIndex("TrackId")
                    .IsUnique()
                    .HasDatabaseName("idx_track_dj_style_profiles_default")
                    .HasFilter("is_default = 1");

                b.ToTable("track_dj_style_profiles", t =>
                    {
                        // Each score may be null or lie in its stated range. For example, energy 3
                        // passes, while energy 0 or 4 fails, and rate allows 1 to 5.
                        t.HasCheckConstraint("CK_track_dj_style_profiles_energy", "energy IS NULL OR energy BETWEEN 1 AND 3");

                        t.HasCheckConstraint("CK_track_dj_style_profiles_rate", "rate IS NULL OR rate BETWEEN 1 AND 5");

                        t.HasCheckConstraint("CK_track_dj_style_profiles_strength", "strength IS NULL OR strength BETWEEN 1 AND 3");
                    });
            });

        // A lock exists per session name and track base name. There is no foreign key, so locks
        // are not removed when a session or archive row goes away.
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

                // The composite key means locking the same track base name twice in one session
                // collides, while the same base name can be locked in different sessions.
                b.HasKey("SessionName", "TrackBaseName");

                b.ToTable("track_locks", (string)null);
            });

        // Approved metadata keeps one value per track and field, with an origin kind and an
        // optional observation it came from.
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

                // Storing a second value for the same track and field collides with the key, so
                // changing an approved value has to update the existing row.
                b.HasKey("TrackId", "Field");

                b.HasIndex("OriginId");

                b.ToTable("track_metadata", t =>
                    {
                        // origin_kind must be 'provider', 'analysis' or 'manual'. Only origin_id
                        // links to an observation; the schema does not tie the two together.
                        t.HasCheckConstraint("CK_track_metadata_origin_kind", "origin_kind IN ('provider','analysis','manual')");
                    });
            });

        // Each source is one place a track can be fetched from, identified by kind and locator.
        // Attempt and success counters and timestamps are stored on the row itself.
        modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSource", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                // Attempts and Successes both use 0 as CLR and database default, so a new source
                // always starts with zero counts whether or not the values are set.
                b.Property<int>("Attempts")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasColumnName("attempts")
                    .HasDefaultValue(0);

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

                b.Property<string>("FoundQuery")
                    .HasColumnType("TEXT")
                    .HasColumnName("found_query");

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

                // New sources default to 'candidate', which is one of the four states allowed by
                // the check below.
                b.Property<string>("State")
                    .IsRequired()
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT")
                    .HasColumnName("state")
                    .HasDefaultValue("candidate");

                b.Property<int>("Successes")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasColumnName("successes")
                    .HasDefaultValue(0);

                b.Property<long>("TrackId")
                    .HasColumnType("INTEGER")
                    .HasColumnName("track_id");

                b.HasKey("Id");

                b.HasIndex("SessionId");

                // Indexing track_id and state lets a query find a track's sources in a given state
                // without scanning the other sources.
                b.HasIndex("TrackId", "State")
                    .HasDatabaseName("idx_src_try");

                // The same kind and locator can appear once per track. Registering a known source
                // again therefore fails instead of creating a duplicate.
                b.HasIndex("TrackId", "Kind", "Locator")
                    .IsUnique()
                    .HasDatabaseName("ux_track_sources_track_kind_locator");

                b.ToTable("track_sources", t =>
                    {
                        t.HasCheckConstraint("CK_track_sources_state", "state IN ('materialized','candidate','stale','dead')");
                    });
            });

        // Attempts form an append-only history per source, with a required outcome and time.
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

                // The index on source_id and attempted_at orders each source's attempts by time,
                // which serves range deletes of old attempts as well as reads.
                b.HasIndex("SourceId", "AttemptedAt")
                    .HasDatabaseName("idx_source_attempts_prune");

                b.ToTable("track_source_attempts", (string)null);
            });

        // This second pass declares relationships only; all referenced entities were defined
        // above.
        modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSession", b =>
            {
                // This self-reference uses Restrict, so a session that other sessions were derived
                // from cannot be deleted while they exist.
                b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                    .WithMany()
                    .HasForeignKey("DerivedFromSessionId")
                    .OnDelete(DeleteBehavior.Restrict);

                // This link is required and Restrict, so a resolved_index_cache row stays in place
                // as long as any session still uses its hash.
                b.HasOne("EvdaVo.HydraTION.Data.ResolvedIndexCacheEntry", null)
                    .WithMany()
                    .HasForeignKey("IndexSnapshotHash")
                    .IsRequired()
                    .OnDelete(DeleteBehavior.Restrict);

                // Deleting a template keeps its sessions and clears their template_id.
                b.HasOne("EvdaVo.HydraTION.Data.SessionTemplate", null)
                    .WithMany()
                    .HasForeignKey("TemplateId")
                    .OnDelete(DeleteBehavior.SetNull);
            });

        modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSessionEdit", b =>
            {
                // A session's edit history is removed together with the session.
                b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                    .WithMany()
                    .HasForeignKey("SessionId")
                    .IsRequired()
                    .OnDelete(DeleteBehavior.Cascade);
            });

        modelBuilder.Entity("EvdaVo.HydraTION.Data.ExportRecord", b =>
            {
                // Restrict here means a track that has any export record cannot be deleted until
                // those records are removed.
                b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                    .WithMany()
                    .HasForeignKey("TrackId")
                    .IsRequired()
                    .OnDelete(DeleteBehavior.Restrict);
            });

        modelBuilder.Entity("EvdaVo.HydraTION.Data.MetadataObservation", b =>
            {
                // Observations are deleted with their track. Because track_metadata.origin_id
                // refers to them with Restrict, an observation alone cannot be deleted while a
                // field still names it.
                b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                    .WithMany()
                    .HasForeignKey("TrackId")
                    .IsRequired()
                    .OnDelete(DeleteBehavior.Cascade);
            });

        // These two relationships match the foreign keys Up creates for pool_entries: Restrict to
        // the pool session and SetNull to the track.
        modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolEntry", b =>
            {
                b.HasOne("EvdaVo.HydraTION.Data.PoolSession", null)
                    .WithMany()
                    .HasForeignKey("PoolSessionId")
                    .IsRequired()
                    .OnDelete(DeleteBehavior.Restrict);

                b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                    .WithMany()
                    .HasForeignKey("TrackId")
                    .OnDelete(DeleteBehavior.SetNull);
            });

        modelBuilder.Entity("EvdaVo.HydraTION.Data.QueueEntry", b =>
            {
                // Queue entries are deleted together with their download session.
                b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                    .WithMany()
                    .HasForeignKey("SessionId")
                    .IsRequired()
                    .OnDelete(DeleteBehavior.Cascade);
            });

        modelBuilder.Entity("EvdaVo.HydraTION.Data.Track", b =>
            {
                // tracks and track_sources reference each other. A source chosen as a track's
                // accepted source cannot be deleted on its own until accepted_source_id is changed
                // or cleared.
                b.HasOne("EvdaVo.HydraTION.Data.TrackSource", null)
                    .WithMany()
                    .HasForeignKey("AcceptedSourceId")
                    .OnDelete(DeleteBehavior.Restrict);
            });

        modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackDjStyleProfile", b =>
            {
                // Style profiles are removed with their track, and the default-profile index has
                // nothing left to check.
                b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                    .WithMany()
                    .HasForeignKey("TrackId")
                    .IsRequired()
                    .OnDelete(DeleteBehavior.Cascade);
            });

        modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackMetadataField", b =>
            {
                b.HasOne("EvdaVo.HydraTION.Data.MetadataObservation", null)
                    .WithMany()
                    .HasForeignKey("OriginId")
                    .OnDelete(DeleteBehavior.Restrict);

                // Approved metadata fields are removed with their track.
                b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                    .WithMany()
                    .HasForeignKey("TrackId")
                    .IsRequired()
                    .OnDelete(DeleteBehavior.Cascade);
            });

        modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSource", b =>
            {
                // With Restrict, a download session that still has sources cannot be deleted, even
                // though its edits and queue entries would cascade.
                b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                    .WithMany()
                    .HasForeignKey("SessionId")
                    .OnDelete(DeleteBehavior.Restrict);

                // Deleting a track removes all its sources, and through the next relationship all
                // of their attempts.
                b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                    .WithMany()
                    .HasForeignKey("TrackId")
                    .IsRequired()
                    .OnDelete(DeleteBehavior.Cascade);
            });

        modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSourceAttempt", b =>
            {
                // Attempts are removed with their source.
                b.HasOne("EvdaVo.HydraTION.Data.TrackSource", null)
                    .WithMany()
                    .HasForeignKey("SourceId")
                    .IsRequired()
                    .OnDelete(DeleteBehavior.Cascade);
            });
#pragma warning restore 612, 618
    }
    }
