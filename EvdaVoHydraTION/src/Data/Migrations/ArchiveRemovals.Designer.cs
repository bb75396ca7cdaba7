/*
 * Builds, in BuildTargetModel, the whole entity model as it stands once the ArchiveRemovals
 * migration has run; the attributes bind it to DownloaderDbContext and to that migration id. Each
 * entity is first declared with its columns, keys, indexes and check constraints, and a second
 * pass at the end adds the foreign keys, so every relationship names entities that are already
 * declared. Properties map to snake_case columns, except the generated long Id keys, which have no
 * column-name mapping and keep the name Id. Defaults, filtered unique indexes and delete
 * behaviours declared here are the rules the database enforces on the application's writes.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

#pragma warning disable 219, 612, 618

namespace EvdaVo.HydraTION.Data.Migrations
{
    [DbContext(typeof(DownloaderDbContext))]
    [Migration("20261110143905_ArchiveRemovals")]
    partial class ArchiveRemovals
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Stores the tooling version as a model annotation only; it adds no column, index or
            // constraint.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            // Mirrors the table that the ArchiveRemovals migration creates, column for column,
            // with the same nullability, index and method check.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.ArchiveRemoval", b =>
                {
                    // The string key has no ValueGeneratedOnAdd, so nothing fills it on insert and
                    // the entity must carry its Id before it is saved.
                    b.Property<string>("Id")
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("FileName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("file_name");

                    // Required, and limited by the table check below to 'trash', 'permanent' or
                    // 'unknown'.
                    b.Property<string>("Method")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("method");

                    // ModifiedAt and RemovedAt are non-nullable DateTimeOffset values stored as
                    // TEXT. An entity left at default(DateTimeOffset) is saved with that value
                    // rather than rejected.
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

                    // A non-nullable long, so a Size that is never set is stored as 0, not as a
                    // missing value.
                    b.Property<long>("Size")
                        .HasColumnType("INTEGER")
                        .HasColumnName("size");

                    b.Property<string>("TrackBaseName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("track_base_name");

                    // The only optional column of this entity. Null is accepted whatever Method
                    // holds.
                    b.Property<string>("TrashedPath")
                        .HasColumnType("TEXT")
                        .HasColumnName("trashed_path");

                    b.HasKey("Id");

                    // A non-unique index on SessionName that serves lookups of all removals for
                    // one session. Duplicate file names within a session are allowed.
                    b.HasIndex("SessionName");

                    b.ToTable("session_archive_removals", t =>
                        {
                            // The same check the migration adds. Changing the allowed methods
                            // means changing both, or the model and the database disagree.
                            t.HasCheckConstraint("CK_session_archive_removals_method", "method IN ('trash','permanent','unknown')");
                        });
                });

            // Sessions form a tree through DerivedFromSessionId and depend on an index cache entry
            // and an optional template. Their delete rules are declared in the relationship pass
            // at the end.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSession", b =>
                {
                    // A long key with ValueGeneratedOnAdd: SQLite assigns it on insert and Entity
                    // Framework reads it back into the entity.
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

                    // Nullable self-reference. A session with no parent stores null here.
                    b.Property<long?>("DerivedFromSessionId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("derived_from_session_id");

                    b.Property<string>("FiltersSnapshot")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("filters_snapshot");

                    // Required, and a foreign key to resolved_index_cache.content_hash. A cache
                    // entry with that hash must exist before the session row is inserted.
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

                    // Optional link to session_templates. Deleting the template sets it back to
                    // null instead of deleting the session.
                    b.Property<long?>("TemplateId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("template_id");

                    b.HasKey("Id");

                    // These three indexes back the foreign keys, so checks and cascades on parent
                    // deletes do not scan download_sessions.
                    b.HasIndex("DerivedFromSessionId");

                    b.HasIndex("IndexSnapshotHash");

                    b.HasIndex("TemplateId");

                    // A null table-builder argument means the table has no check constraints or
                    // other table-level settings.
                    b.ToTable("download_sessions", (string)null);
                });

            // An edit row belongs to one session and is deleted with it.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSessionEdit", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Required text. The model puts no length or format limit on it.
                    b.Property<string>("Diff")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("diff");

                    b.Property<DateTimeOffset>("EditedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("edited_at");

                    // Limited by the table check to 'target' or 'filters', compared
                    // case-sensitively.
                    b.Property<string>("Field")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("field");

                    // Required foreign key. Deleting the session cascades to all of its edits.
                    b.Property<long>("SessionId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("session_id");

                    b.HasKey("Id");

                    b.HasIndex("SessionId");

                    b.ToTable("download_session_edits", t =>
                        {
                            t.HasCheckConstraint("CK_download_session_edits_field", "field IN ('target','filters')");
                        });
                });

            // The string key ExportId is not generated, so the caller assigns it. Two unique
            // indexes, both filtered to active states, decide where a new record may be placed.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.ExportRecord", b =>
                {
                    b.Property<string>("ExportId")
                        .HasColumnType("TEXT")
                        .HasColumnName("export_id");

                    // With ValueGeneratedOnAdd and a database default of 0, Entity Framework
                    // leaves the column out of the INSERT when the value is the CLR default 0, and
                    // the database then stores 0. Either way the row gets 0.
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

                    // Because string's CLR default is null, a null CreatedFiles is left out of the
                    // INSERT and the database stores '[]'. The NOT NULL column therefore never
                    // sees null on insert.
                    b.Property<string>("CreatedFiles")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("[]")
                        .HasColumnName("created_files");

                    b.Property<string>("Decision")
                        .HasColumnType("TEXT")
                        .HasColumnName("decision");

                    // Location and LocationNorm are both required. The unique indexes use
                    // LocationNorm, so two spellings that normalise to the same value count as one
                    // place.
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

                    // Same default mechanism: a null SourceHash on insert is stored as an empty
                    // string instead of failing NOT NULL.
                    b.Property<string>("SourceHash")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("")
                        .HasColumnName("source_hash");

                    // Required and checked against eight states. Only five of them fall inside the
                    // filters of the two unique indexes below.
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

                    // Defaults to an empty string like SourceHash. TargetHash is part of the
                    // content index below, so records inserted without it all share that empty
                    // value in the key.
                    b.Property<string>("TargetHash")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("")
                        .HasColumnName("target_hash");

                    // Required foreign key to tracks with Restrict. A track that has any export
                    // record, in any state, cannot be deleted.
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

                    // At most one active record per (Target, LocationNorm, AliasStyleId). Example:
                    // a 'replaced' row and a 'planned' row for the same target, location and alias
                    // can coexist, but inserting a second 'planned' or 'copied' row there fails. A
                    // record leaves the index once its state becomes cancelled, failed or
                    // replaced.
                    b.HasIndex("Target", "LocationNorm", "AliasStyleId")
                        .IsUnique()
                        .HasDatabaseName("ux_export_records_place_active")
                        .HasFilter("state IN ('planned','copied','tagged','ready_for_import','needs_decision')");

                    // A plain lookup index. The leading TrackId also serves queries that filter by
                    // track alone.
                    b.HasIndex("TrackId", "Target", "State")
                        .HasDatabaseName("idx_export_records_track_state");

                    // Uses the same active-state filter as the place index above, over a wider key
                    // that adds TrackId and TargetHash. Its filter text has to stay identical to
                    // the state list used there.
                    b.HasIndex("TrackId", "Target", "LocationNorm", "AliasStyleId", "TargetHash")
                        .IsUnique()
                        .HasDatabaseName("ux_export_records_content_active")
                        .HasFilter("state IN ('planned','copied','tagged','ready_for_import','needs_decision')");

                    b.ToTable("export_records", t =>
                        {
                            // Adding a new state means changing this check and, if the state
                            // counts as active, both index filters. Otherwise rows in that state
                            // are rejected or escape the uniqueness rules.
                            t.HasCheckConstraint("CK_export_records_state", "state IN ('planned','copied','tagged','ready_for_import','needs_decision','cancelled','failed','replaced')");
                        });
                });

            // The string key Id is not generated and must be set by the caller. Rows are looked up
            // by session, track base name and state.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.FileOperation", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("DestinationPath")
                        .HasColumnType("TEXT")
                        .HasColumnName("destination_path");

                    // FinishedAt is nullable while StartedAt is required, so an operation row can
                    // exist with a start time and no finish time.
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

                    // Required and limited by the check below to six lower-case states.
                    b.Property<string>("State")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("state");

                    b.Property<string>("TrackBaseName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("track_base_name");

                    b.HasKey("Id");

                    // A composite index whose leading SessionName also serves per-session queries,
                    // and whose SessionName plus TrackBaseName prefix serves per-track lookups
                    // without State.
                    b.HasIndex("SessionName", "TrackBaseName", "State")
                        .HasDatabaseName("idx_file_operations_track_state");

                    b.ToTable("file_operations", t =>
                        {
                            // A value such as 'Done' or 'running' is rejected by SQLite at write
                            // time.
                            t.HasCheckConstraint("CK_file_operations_state", "state IN ('planned','done','skipped_locked','failed','interrupted','missing')");
                        });
                });

            // Observations belong to a track through a cascading key, and track_metadata rows may
            // point back at one as their origin.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.MetadataObservation", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Nullable REAL. The model places no range limit on it, so any double or null
                    // is stored.
                    b.Property<double?>("Confidence")
                        .HasColumnType("REAL")
                        .HasColumnName("confidence");

                    b.Property<DateTimeOffset>("ObservedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("observed_at");

                    // Payload and Provider are required text. ProviderRef may be null.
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

                    // Backs the cascade from tracks and per-track reads of observations.
                    b.HasIndex("TrackId");

                    b.ToTable("metadata_observations", (string)null);
                });

            // Queue rows belong to a session and are ordered by Position within it.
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

                    // ClaimedBy and HeartbeatUtc are both nullable, and no constraint ties one to
                    // the other.
                    b.Property<string>("ClaimedBy")
                        .HasColumnType("TEXT")
                        .HasColumnName("claimed_by");

                    b.Property<int?>("DurationMs")
                        .HasColumnType("INTEGER")
                        .HasColumnName("duration_ms");

                    b.Property<DateTimeOffset?>("HeartbeatUtc")
                        .HasColumnType("TEXT")
                        .HasColumnName("heartbeat_utc");

                    // A non-nullable int, so an unset Position is stored as 0.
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

                    // Title is the only required text here. Artist, playlist fields and the
                    // external id may all be null.
                    b.Property<string>("Title")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("title");

                    b.HasKey("Id");

                    // This index is not unique, so the database accepts two entries with the same
                    // Position in one session. The order among such ties is left to the query.
                    b.HasIndex("SessionId", "Position")
                        .HasDatabaseName("idx_queue_entries_session_position");

                    b.ToTable("queue_entries", (string)null);
                });

            // The string ContentHash is the key, and download sessions reference it through
            // index_snapshot_hash.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.ResolvedIndexCacheEntry", b =>
                {
                    b.Property<string>("ContentHash")
                        .HasColumnType("TEXT")
                        .HasColumnName("content_hash");

                    // Required text. The model does not check its format.
                    b.Property<string>("Positions")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("positions");

                    b.Property<DateTimeOffset>("ResolvedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("resolved_at");

                    // A cache entry that any session references cannot be deleted, because that
                    // foreign key is Restrict.
                    b.HasKey("ContentHash");

                    b.ToTable("resolved_index_cache", (string)null);
                });

            // One archive row per session name. Archiving a name that already has a row fails the
            // primary key.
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

                    // No relationship links session_archive to session_archive_removals. Removal
                    // rows can name a session with no archive entry and remain after that entry is
                    // deleted.
                    b.HasKey("SessionName");

                    b.ToTable("session_archive", (string)null);
                });

            // Templates are referenced by sessions through template_id. Deleting a template clears
            // that link on its sessions.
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

                    // A null TargetKind on insert is left out of the INSERT, and the database
                    // stores 'playlist'.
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

                    // The check admits only 'playlist' and 'selection'.
                    b.ToTable("session_templates", t =>
                        {
                            t.HasCheckConstraint("CK_session_templates_target_kind", "target_kind IN ('playlist','selection')");
                        });
                });

            // The central entity. Sources, observations, metadata fields, style profiles and
            // export records all hang off a track's Id.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.Track", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Optional link to the track's accepted source. While it points at a source,
                    // that source cannot be deleted because of the Restrict rule.
                    b.Property<long?>("AcceptedSourceId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("accepted_source_id");

                    b.Property<string>("Artist")
                        .HasColumnType("TEXT")
                        .HasColumnName("artist");

                    // A nullable BLOB, so hashes are compared byte for byte in the unique index
                    // below.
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

                    // A track inserted with a null State is stored as 'candidate' through the
                    // database default.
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

                    // Unique only over rows whose hash is not null. Any number of tracks may lack
                    // a hash, but two tracks with the same hash bytes are rejected.
                    b.HasIndex("ContentHash")
                        .IsUnique()
                        .HasDatabaseName("ux_tracks_content_hash")
                        .HasFilter("content_hash IS NOT NULL");

                    // The same pattern for SpotifyId: null is allowed on many rows, and a repeated
                    // non-null id fails.
                    b.HasIndex("SpotifyId")
                        .IsUnique()
                        .HasDatabaseName("ux_tracks_spotify_id")
                        .HasFilter("spotify_id IS NOT NULL");

                    b.ToTable("tracks", t =>
                        {
                            // Eight lower-case states. A state outside this list fails at write
                            // time.
                            t.HasCheckConstraint("CK_tracks_state", "state IN ('candidate','downloading','quarantine','rejected','accepted','tagged','exporting','exported')");
                        });
                });

            // One profile per track and style, with at most one profile marked as the track's
            // default.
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

                    // The bool is stored as INTEGER 0 or 1, which the filter below matches with
                    // is_default = 1. An unset value stays false through the default.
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

                    // A composite key, so adding a second row for the same TrackId and Style
                    // fails.
                    b.HasKey("TrackId", "Style");

                    // A unique index on TrackId filtered to default rows. Example: a track with
                    // styles A and B where A is the default cannot have B set as default while A
                    // is still marked; A has to be cleared no later than B is written.
                    b.HasIndex("TrackId")
                        .IsUnique()
                        .HasDatabaseName("idx_track_dj_style_profiles_default")
                        .HasFilter("is_default = 1");

                    b.ToTable("track_dj_style_profiles", t =>
                        {
                            // Example: energy 2 or null is accepted and energy 4 is rejected.
                            t.HasCheckConstraint("CK_track_dj_style_profiles_energy", "energy IS NULL OR energy BETWEEN 1 AND 3");

                            // Rate takes 1 to 5. A zero is rejected, so "no rating" has to be
                            // null.
                            t.HasCheckConstraint("CK_track_dj_style_profiles_rate", "rate IS NULL OR rate BETWEEN 1 AND 5");

                            // Strength takes 1 to 3, the same range as energy, or null.
                            t.HasCheckConstraint("CK_track_dj_style_profiles_strength", "strength IS NULL OR strength BETWEEN 1 AND 3");
                        });
                });

            // Only the pair of SessionName and TrackBaseName and a LockedAt time. The composite
            // key allows one row per track base name in each session.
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

                    // Inserting a pair that already exists fails the primary key. The same base
                    // name may be locked in different sessions.
                    b.HasKey("SessionName", "TrackBaseName");

                    b.ToTable("track_locks", (string)null);
                });

            // One approved value per track and field name, with an optional link to the
            // observation it came from.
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

                    // Optional foreign key to metadata_observations with Restrict. An observation
                    // that a field cites cannot be deleted.
                    b.Property<long?>("OriginId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("origin_id");

                    // Required, and limited by the check below to 'provider', 'analysis' or
                    // 'manual'.
                    b.Property<string>("OriginKind")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("origin_kind");

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("value");

                    // Nullable. A field can be approved and still have no write time.
                    b.Property<DateTimeOffset?>("WrittenAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("written_at");

                    // A composite key, so storing a field for a track a second time needs an
                    // update, not an insert.
                    b.HasKey("TrackId", "Field");

                    b.HasIndex("OriginId");

                    b.ToTable("track_metadata", t =>
                        {
                            t.HasCheckConstraint("CK_track_metadata_origin_kind", "origin_kind IN ('provider','analysis','manual')");
                        });
                });

            // Each source is a locator of some kind for one track. It carries attempt counters and
            // a state and may be tied to a session.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSource", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Attempts and Successes default to 0 in the database. When left at 0 they are
                    // omitted from the INSERT and stored as 0.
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

                    // The timestamps are all nullable. A new candidate source has none of them
                    // set.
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

                    // A null State is stored as 'candidate'. The check below allows
                    // 'materialized', 'candidate', 'stale' and 'dead'.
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

                    // Index over TrackId and State, serving per-track lookups by source state.
                    b.HasIndex("TrackId", "State")
                        .HasDatabaseName("idx_src_try");

                    // A track cannot hold the same locator twice for one Kind. The same locator
                    // under another Kind, or under another track, is allowed.
                    b.HasIndex("TrackId", "Kind", "Locator")
                        .IsUnique()
                        .HasDatabaseName("ux_track_sources_track_kind_locator");

                    b.ToTable("track_sources", t =>
                        {
                            t.HasCheckConstraint("CK_track_sources_state", "state IN ('materialized','candidate','stale','dead')");
                        });
                });

            // An append-only style log of outcomes per source, indexed for range scans by time.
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

                    // SourceId leads, so rows for one source older than a given time can be found
                    // as one contiguous index range.
                    b.HasIndex("SourceId", "AttemptedAt")
                        .HasDatabaseName("idx_source_attempts_prune");

                    b.ToTable("track_source_attempts", (string)null);
                });

            // Relationships are declared after every entity. Each uses a null navigation, so these
            // are foreign keys only, with no navigation property on either side.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSession", b =>
                {
                    // Restrict: a session that other sessions derive from cannot be deleted until
                    // they point elsewhere or are deleted first.
                    b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                        .WithMany()
                        .HasForeignKey("DerivedFromSessionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Required and Restrict: the session blocks deletion of the cache entry it
                    // snapshots.
                    b.HasOne("EvdaVo.HydraTION.Data.ResolvedIndexCacheEntry", null)
                        .WithMany()
                        .HasForeignKey("IndexSnapshotHash")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // SetNull: deleting a template clears template_id on its sessions and keeps
                    // the sessions.
                    b.HasOne("EvdaVo.HydraTION.Data.SessionTemplate", null)
                        .WithMany()
                        .HasForeignKey("TemplateId")
                        .OnDelete(DeleteBehavior.SetNull);
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSessionEdit", b =>
                {
                    // Cascade: deleting a session deletes its edits.
                    b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.ExportRecord", b =>
                {
                    // Restrict: export records never disappear with their track, and their
                    // presence stops the track from being deleted.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.MetadataObservation", b =>
                {
                    // Cascade: deleting a track deletes its observations.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.QueueEntry", b =>
                {
                    // Cascade: deleting a session deletes its queue entries. The Restrict from
                    // track_sources still blocks the delete while any source names that session.
                    b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.Track", b =>
                {
                    // Restrict on the accepted source. AcceptedSourceId has to be cleared before
                    // that source row can be deleted.
                    b.HasOne("EvdaVo.HydraTION.Data.TrackSource", null)
                        .WithMany()
                        .HasForeignKey("AcceptedSourceId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackDjStyleProfile", b =>
                {
                    // Cascade: style profiles go with their track.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackMetadataField", b =>
                {
                    // Restrict: an observation stays while any metadata field names it as its
                    // origin.
                    b.HasOne("EvdaVo.HydraTION.Data.MetadataObservation", null)
                        .WithMany()
                        .HasForeignKey("OriginId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Cascade: metadata fields go with their track.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSource", b =>
                {
                    // Restrict: a session cannot be deleted while any source row names it. The
                    // column is nullable, so sources without a session are unaffected.
                    b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Cascade: deleting a track deletes its sources, which in turn cascades to
                    // their attempts, unless an export record or another Restrict blocks the
                    // delete first.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSourceAttempt", b =>
                {
                    // Cascade: attempts are deleted together with their source.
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
