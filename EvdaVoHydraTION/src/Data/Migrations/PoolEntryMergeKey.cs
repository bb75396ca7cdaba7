/*
 * Adds a nullable TEXT column merge_key to pool_entries in Up and drops it again in Down. Applying
 * and then reverting leaves the table as it was, except that any merge_key values written in
 * between are lost. BuildTargetModel records the whole model as it stands once Up has run: every
 * entity's columns, keys, indexes, check constraints and foreign keys. EF Core can compare that
 * recorded model with the live one to find later changes. EF Core calls Up when this step is
 * applied and Down when it is reverted, and the three methods share no state.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace EvdaVo.HydraTION.Data.Migrations
{
    /// <inheritdoc />
    /// <summary>
    /// Agrega la columna <c>merge_key</c> a la tabla <c>pool_entries</c>.
    /// </summary>
    [DbContext(typeof(DownloaderDbContext))]
    [Migration("20261120163316_PoolEntryMergeKey")]
    public class PoolEntryMergeKey : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No default is given, so every pool entry that exists when this runs gets merge_key
            // NULL, and code reading the column must accept NULL for those rows. Being nullable is
            // also what lets SQLite add the column to a table that already holds rows without
            // supplying a value.
            migrationBuilder.AddColumn<string>(
                name: "merge_key",
                table: "pool_entries",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removes the column together with its data, so reverting and then reapplying leaves
            // every merge_key NULL again. It must stay the exact inverse of Up, with the same
            // column name and table.
            migrationBuilder.DropColumn(
                name: "merge_key",
                table: "pool_entries");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // An annotation on the model only; it creates or alters no table.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            // Entities are named by string, and properties by name and CLR type, rather than
            // through the entity classes, so this model stays as written even if those classes
            // change later. DateTimeOffset properties throughout are stored in TEXT columns, and
            // bool properties in INTEGER columns holding 0 or 1.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.ArchiveRemoval", b =>
            {
                // The string key is not marked as generated, so every row must arrive with its id
                // already set.
                b.Property<string>("Id")
                    .HasColumnType("TEXT")
                    .HasColumnName("id");

                b.Property<string>("FileName")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("file_name");

                b.Property<string>("Method")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("method");

                b.Property<DateTimeOffset>("ModifiedAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("modified_at");

                b.Property<DateTimeOffset>("RemovedAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("removed_at");

                b.Property<string>("SessionName")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("session_name");

                b.Property<long>("Size")
                    .HasColumnType("INTEGER")
                    .HasColumnName("size");

                b.Property<string>("TrackBaseName")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("track_base_name");

                // The only nullable text column of this entity; file_name, method, session_name
                // and track_base_name must always be present.
                b.Property<string>("TrashedPath")
                    .HasColumnType("TEXT")
                    .HasColumnName("trashed_path");

                b.HasKey("Id");

                // Not unique: one session name may have many removal rows, and this index serves
                // lookups by session_name.
                b.HasIndex("SessionName");

                // The check admits exactly three method values. Any other string, including one
                // that differs only in case such as 'Trash', is rejected by the database.
                b.ToTable("session_archive_removals", t =>
                    t.HasCheckConstraint("CK_session_archive_removals_method", "method IN ('trash','permanent','unknown')"));
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSession", b =>
            {
                // No HasColumnName is given, so the key column keeps the name Id, unlike the
                // lowercase id of pool_entries and pool_sessions. Raw SQL against this table must
                // use that spelling. SQLite assigns the value on insert.
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<string>("BotVersion")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("bot_version");

                // current_filters and current_target may be NULL, while filters_snapshot and
                // index_snapshot_hash are required. A session therefore always records the filters
                // it started with, even when no current value is set.
                b.Property<string>("CurrentFilters")
                    .HasColumnType("TEXT")
                    .HasColumnName("current_filters");

                b.Property<string>("CurrentTarget")
                    .HasColumnType("TEXT")
                    .HasColumnName("current_target");

                // A self-reference to another download session, NULL for a session that points at
                // none. The restrict rule in the relationships below refuses to delete a session
                // while another session points at it here.
                b.Property<long?>("DerivedFromSessionId")
                    .HasColumnType("INTEGER")
                    .HasColumnName("derived_from_session_id");

                b.Property<string>("FiltersSnapshot")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("filters_snapshot");

                // Holds the content_hash of a resolved_index_cache row. The required foreign key
                // below means every session must point at an existing cache entry, so that entry
                // has to be inserted before the session.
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

                // Nullable because deleting a template sets this column to NULL and keeps the
                // session.
                b.Property<long?>("TemplateId")
                    .HasColumnType("INTEGER")
                    .HasColumnName("template_id");

                b.HasKey("Id");

                b.HasIndex("DerivedFromSessionId");

                b.HasIndex("IndexSnapshotHash");

                b.HasIndex("TemplateId");

                b.ToTable("download_sessions", (string)null);
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSessionEdit", b =>
            {
                // The key column is Id here as well, for the same reason as in download_sessions.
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

                // field may only be 'target' or 'filters'; any other value is rejected on insert
                // or update.
                b.ToTable("download_session_edits", t =>
                    t.HasCheckConstraint("CK_download_session_edits_field", "field IN ('target','filters')"));
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.ExportRecord", b =>
            {
                b.Property<string>("ExportId")
                    .HasColumnType("TEXT")
                    .HasColumnName("export_id");

                // ValueGeneratedOnAdd with a database default means EF Core leaves the column out
                // of an INSERT when the property holds its CLR default. Here that default is 0,
                // the same as the database default, so an unset AliasStyleId is stored as 0 either
                // way.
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

                // A null CreatedFiles is left out of the INSERT and stored as '[]', an empty JSON
                // array, so readers never see NULL in this column.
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

                // A null SourceHash on insert is stored as an empty string, not NULL. TargetHash
                // below works the same way, and because it is part of the content index, rows
                // inserted without a target hash compare equal on that column.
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

                // Unique only among rows in the five active states named by the filter. For
                // example, two rows with the same target, location_norm and alias_style_id, one
                // 'planned' and one 'copied', conflict. Once one of them becomes 'replaced' it
                // leaves the index, and a new 'planned' row for that place can be inserted.
                b.HasIndex("Target", "LocationNorm", "AliasStyleId")
                    .IsUnique()
                    .HasDatabaseName("ux_export_records_place_active")
                    .HasFilter("state IN ('planned','copied','tagged','ready_for_import','needs_decision')");

                // A non-unique lookup of a track's exports by target and state; it covers rows in
                // every state, active or not.
                b.HasIndex("TrackId", "Target", "State")
                    .HasDatabaseName("idx_export_records_track_state");

                // Unique over active rows across track_id, target, location_norm, alias_style_id
                // and target_hash. Rows in 'cancelled', 'failed' or 'replaced' are not constrained
                // by it. Its filter text must match the place index for both to cover the same
                // rows.
                b.HasIndex("TrackId", "Target", "LocationNorm", "AliasStyleId", "TargetHash")
                    .IsUnique()
                    .HasDatabaseName("ux_export_records_content_active")
                    .HasFilter("state IN ('planned','copied','tagged','ready_for_import','needs_decision')");

                // The check lists all eight states. The three that are missing from the index
                // filters are exempt from both unique indexes above, and a state outside this list
                // is rejected.
                b.ToTable("export_records", t =>
                    t.HasCheckConstraint("CK_export_records_state", "state IN ('planned','copied','tagged','ready_for_import','needs_decision','cancelled','failed','replaced')"));
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.FileOperation", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("TEXT")
                    .HasColumnName("id");

                b.Property<string>("DestinationPath")
                    .HasColumnType("TEXT")
                    .HasColumnName("destination_path");

                // FinishedAt may be NULL while StartedAt is required, so a row can exist before
                // its operation ends.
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

                // A non-unique composite index; queries that filter by session_name first, then
                // track_base_name and state, can use it.
                b.HasIndex("SessionName", "TrackBaseName", "State")
                    .HasDatabaseName("idx_file_operations_track_state");

                // Only these six state values are accepted; any other string is rejected by the
                // database.
                b.ToTable("file_operations", t =>
                    t.HasCheckConstraint("CK_file_operations_state", "state IN ('planned','done','skipped_locked','failed','interrupted','missing')"));
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.MetadataObservation", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                // Confidence is a nullable REAL, so an observation may carry no confidence at all.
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

            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolEntry", b =>
            {
                // Unlike the Id of download_sessions, this key is mapped to a lowercase id column.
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

                // The *_edited flags are non-nullable bools; a row inserted without setting them
                // stores 0.
                b.Property<bool>("ArtistEdited")
                    .HasColumnType("INTEGER")
                    .HasColumnName("artist_edited");

                // Because 0 is the CLR default, a DefinitionVersion of 0 set in code is left out
                // of the INSERT and stored as 1. A 0 can reach the column only through a later
                // update.
                b.Property<int>("DefinitionVersion")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasColumnName("definition_version")
                    .HasDefaultValue(1);

                b.Property<DateTimeOffset?>("DisabledAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("disabled_at");

                b.Property<bool>("DurationEdited")
                    .HasColumnType("INTEGER")
                    .HasColumnName("duration_edited");

                b.Property<int?>("DurationMs")
                    .HasColumnType("INTEGER")
                    .HasColumnName("duration_ms");

                // The column that Up adds, listed here so that the model matches the table after
                // this step. It has no index and no uniqueness, so several entries may share a
                // merge_key.
                b.Property<string>("MergeKey")
                    .HasColumnType("TEXT")
                    .HasColumnName("merge_key");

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

                b.Property<long?>("TrackId")
                    .HasColumnType("INTEGER")
                    .HasColumnName("track_id");

                b.HasKey("Id");

                b.HasIndex("TrackId");

                // Not unique: the database allows two entries of one pool session to share a
                // position.
                b.HasIndex("PoolSessionId", "Position");

                // Within one pool session a Spotify id appears at most once, but entries whose
                // spotify_id is NULL are outside the index. For example, session 3 may hold two
                // entries with a NULL id, but not two entries with the same id.
                b.HasIndex("PoolSessionId", "SpotifyId")
                    .IsUnique()
                    .HasFilter("spotify_id IS NOT NULL");

                // source must be 'spotify', 'manual' or 'csv'; title is also required, while
                // artist and duration_ms may be NULL.
                b.ToTable("pool_entries", t =>
                    t.HasCheckConstraint("CK_pool_entries_source", "source IN ('spotify','manual','csv')"));
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolSession", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasColumnName("id");

                // folder_key is unique across all pool sessions, through the index below;
                // folder_name carries no such rule.
                b.Property<string>("FolderKey")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("folder_key");

                b.Property<string>("FolderName")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("folder_name");

                // seeded_at and seeded_from are both nullable, so a pool session may exist without
                // either.
                b.Property<DateTimeOffset?>("SeededAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("seeded_at");

                b.Property<string>("SeededFrom")
                    .HasColumnType("TEXT")
                    .HasColumnName("seeded_from");

                b.HasKey("Id");

                b.HasIndex("FolderKey")
                    .IsUnique();

                b.ToTable("pool_sessions", (string)null);
            });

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

                // claimed_by and heartbeat_utc are nullable; a queue entry can sit with neither
                // set.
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

                // Not unique, so the database does not stop two entries of one session from having
                // the same position.
                b.HasIndex("SessionId", "Position")
                    .HasDatabaseName("idx_queue_entries_session_position");

                b.ToTable("queue_entries", (string)null);
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.ResolvedIndexCacheEntry", b =>
            {
                // The key is the hash string itself; download_sessions.index_snapshot_hash refers
                // to it.
                b.Property<string>("ContentHash")
                    .HasColumnType("TEXT")
                    .HasColumnName("content_hash");

                // Positions is required text, so every cache entry stores some value even when
                // nothing resolved.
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

            modelBuilder.Entity("EvdaVo.HydraTION.Data.SessionArchiveEntry", b =>
            {
                // The session name is the key, so each session has at most one archive row; a
                // second insert for the same name fails.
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

                // A null TargetKind on insert is left out of the INSERT and stored as 'playlist'.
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

                // target_kind must be 'playlist' or 'selection'; the default satisfies the check.
                b.ToTable("session_templates", t =>
                    t.HasCheckConstraint("CK_session_templates_target_kind", "target_kind IN ('playlist','selection')"));
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.Track", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                // The relationships below point this column at a track_sources row. Those rows in
                // turn point back to their track, so the two tables reference each other.
                b.Property<long?>("AcceptedSourceId")
                    .HasColumnType("INTEGER")
                    .HasColumnName("accepted_source_id");

                b.Property<string>("Artist")
                    .HasColumnType("TEXT")
                    .HasColumnName("artist");

                // The hash is stored as a BLOB, and equality in the unique index below compares
                // its bytes.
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

                // A null State on insert becomes 'candidate', the first value in the check list
                // below.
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

                // Unique only where content_hash is present, so any number of tracks may lack a
                // hash, but two tracks with the same bytes cannot both be stored.
                b.HasIndex("ContentHash")
                    .IsUnique()
                    .HasDatabaseName("ux_tracks_content_hash")
                    .HasFilter("content_hash IS NOT NULL");

                // Unlike pool_entries, where a Spotify id is unique per pool session, here a
                // Spotify id may belong to only one track in the whole table.
                b.HasIndex("SpotifyId")
                    .IsUnique()
                    .HasDatabaseName("ux_tracks_spotify_id")
                    .HasFilter("spotify_id IS NOT NULL");

                // Any state outside these eight strings is rejected, whether it comes through EF
                // Core or raw SQL.
                b.ToTable("tracks", t =>
                    t.HasCheckConstraint("CK_tracks_state", "state IN ('candidate','downloading','quarantine','rejected','accepted','tagged','exporting','exported')"));
            });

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

                // IsDefault is false when not set, so a profile becomes the default only when true
                // is written explicitly.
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

                // The key is the pair of track and style, so a track may have one profile per
                // style. A second 'house' profile for the same track fails.
                b.HasKey("TrackId", "Style");

                // A unique index limited to rows with is_default = 1 allows at most one default
                // profile per track. Example: track 7 may hold 'house' and 'techno' profiles, but
                // setting is_default on the second while the first still has it fails, so the old
                // default must be cleared first.
                b.HasIndex("TrackId")
                    .IsUnique()
                    .HasDatabaseName("idx_track_dj_style_profiles_default")
                    .HasFilter("is_default = 1");

                b.ToTable("track_dj_style_profiles", t =>
                    {
                        // Each rating column is either NULL or an integer in a closed range.
                        // Energy and strength accept 1, 2 or 3, and rate accepts 1 to 5; a 0 or a
                        // 4 for energy is rejected.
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

                // One lock per pair of session name and track base name; locking the same pair
                // twice fails on the key.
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

                // Nullable: a field value need not come from an observation. When it does, the
                // restrict rule below keeps that observation from being deleted directly.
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

                // The key is the pair of track and field name, so each track holds at most one
                // approved value per field.
                b.HasKey("TrackId", "Field");

                b.HasIndex("OriginId");

                // origin_kind must be 'provider', 'analysis' or 'manual'.
                b.ToTable("track_metadata", t =>
                    t.HasCheckConstraint("CK_track_metadata_origin_kind", "origin_kind IN ('provider','analysis','manual')"));
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSource", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                // attempts and successes both start at 0 when not set, because their CLR default
                // matches the database default.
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

                // Like tracks, a source starts in 'candidate' when State is null, but its check
                // below allows a different set of states.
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

                // A non-unique index on track_id and state, suited to picking a track's sources in
                // a given state.
                b.HasIndex("TrackId", "State")
                    .HasDatabaseName("idx_src_try");

                // A track cannot record the same kind and locator twice; inserting a duplicate
                // fails instead of creating a second source.
                b.HasIndex("TrackId", "Kind", "Locator")
                    .IsUnique()
                    .HasDatabaseName("ux_track_sources_track_kind_locator");

                // Only 'materialized', 'candidate', 'stale' and 'dead' are accepted here; the
                // track states such as 'accepted' are rejected in this table.
                b.ToTable("track_sources", t =>
                    t.HasCheckConstraint("CK_track_sources_state", "state IN ('materialized','candidate','stale','dead')"));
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

                // A non-unique index ordered by source and then time, which lets a source's
                // attempts be read or removed by time range.
                b.HasIndex("SourceId", "AttemptedAt")
                    .HasDatabaseName("idx_source_attempts_prune");

                b.ToTable("track_source_attempts", (string)null);
            });

            // Entity is called again for types already configured above; these calls add to the
            // same entities and declare only their foreign keys and delete rules.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSession", b =>
            {
                // Restrict means a session cannot be deleted while another session refers to it as
                // the one it was derived from.
                b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                    .WithMany()
                    .HasForeignKey("DerivedFromSessionId")
                    .OnDelete(DeleteBehavior.Restrict);

                // A required link: a resolved_index_cache row cannot be deleted while any session
                // still uses it as its snapshot.
                b.HasOne("EvdaVo.HydraTION.Data.ResolvedIndexCacheEntry", null)
                    .WithMany()
                    .HasForeignKey("IndexSnapshotHash")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Deleting a template sets template_id to NULL in the sessions that used it,
                // rather than removing those sessions.
                b.HasOne("EvdaVo.HydraTION.Data.SessionTemplate", null)
                    .WithMany()
                    .HasForeignKey("TemplateId")
                    .OnDelete(DeleteBehavior.SetNull);
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSessionEdit", b =>
            {
                // Deleting a session also deletes its edit rows.
                b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                    .WithMany()
                    .HasForeignKey("SessionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.ExportRecord", b =>
            {
                // A track with any export record, in any state, cannot be deleted until those
                // records are removed.
                b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                    .WithMany()
                    .HasForeignKey("TrackId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.MetadataObservation", b =>
            {
                // Deleting a track also deletes its metadata observations.
                b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                    .WithMany()
                    .HasForeignKey("TrackId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolEntry", b =>
            {
                // A pool session cannot be deleted while it still has entries.
                b.HasOne("EvdaVo.HydraTION.Data.PoolSession", null)
                    .WithMany()
                    .HasForeignKey("PoolSessionId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Deleting a track keeps its pool entries and sets their track_id to NULL.
                b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                    .WithMany()
                    .HasForeignKey("TrackId")
                    .OnDelete(DeleteBehavior.SetNull);
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.QueueEntry", b =>
            {
                // Deleting a session also deletes its queue entries.
                b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                    .WithMany()
                    .HasForeignKey("SessionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.Track", b =>
            {
                // A source referenced as a track's accepted source cannot be deleted on its own.
                // accepted_source_id has to be cleared first.
                b.HasOne("EvdaVo.HydraTION.Data.TrackSource", null)
                    .WithMany()
                    .HasForeignKey("AcceptedSourceId")
                    .OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackDjStyleProfile", b =>
            {
                // Deleting a track also deletes its DJ style profiles.
                b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                    .WithMany()
                    .HasForeignKey("TrackId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackMetadataField", b =>
            {
                // An observation cannot be deleted on its own while a metadata field names it as
                // its origin.
                b.HasOne("EvdaVo.HydraTION.Data.MetadataObservation", null)
                    .WithMany()
                    .HasForeignKey("OriginId")
                    .OnDelete(DeleteBehavior.Restrict);

                // Deleting a track also deletes its approved metadata fields.
                b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                    .WithMany()
                    .HasForeignKey("TrackId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSource", b =>
            {
                // Unlike queue entries and edits, which cascade, a session that still has track
                // sources cannot be deleted.
                b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                    .WithMany()
                    .HasForeignKey("SessionId")
                    .OnDelete(DeleteBehavior.Restrict);

                // Deleting a track also deletes its sources, and through the rule below their
                // attempt rows.
                b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                    .WithMany()
                    .HasForeignKey("TrackId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSourceAttempt", b =>
            {
                // Deleting a source also deletes every attempt recorded for it.
                b.HasOne("EvdaVo.HydraTION.Data.TrackSource", null)
                    .WithMany()
                    .HasForeignKey("SourceId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });
        }
    }
}
