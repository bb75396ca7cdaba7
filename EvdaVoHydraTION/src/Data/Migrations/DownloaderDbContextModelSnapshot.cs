/*
 * Declares the complete SQLite schema of the downloader database as an Entity Framework Core
 * model. For each entity it gives the columns with their SQLite storage types and snake_case
 * names, and its keys, indexes, check constraints and database defaults. BuildModel makes two
 * passes over one ModelBuilder: first every entity's table, then, from the second DownloadSession
 * block on, the foreign keys and their delete behaviour, which EF merges into the entities
 * declared earlier under the same type-name strings. The tables form three groups: download
 * sessions with their queue, edits and templates; tracks with sources, attempts, metadata, style
 * profiles and exports; and pool sessions with entries, aliases, rounds and transfer state.
 * Per-session file bookkeeping sits beside them, keyed by session name and track base name. Every
 * state column is plain text, and only its check constraint limits the values it may hold.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace EvdaVo.HydraTION.Data.Migrations
{
    /// <summary>
    /// Binds this model to DownloaderDbContext, so EF Core's migration tooling uses it only for
    /// that context and no other context in the assembly.
    /// </summary>
    [DbContext(typeof(DownloaderDbContext))]
    class DownloaderDbContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Builds the model in two passes: every entity block first, then every relationship block.
        /// A relationship block extends the entity registered under the identical full type-name
        /// string, so any mismatch in that string would declare a second, separate entity rather
        /// than extend the existing one.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records the EF Core version the model was built with as a model-level annotation; it
            // changes no table, column or index.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            // Rows keyed by a caller-chosen text id record files removed from a session, together
            // with the removal method, size and times. The key has no value generation, so every
            // insert must bring a unique id or SQLite rejects it as a primary-key duplicate.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.ArchiveRemoval", b =>
                {
                    // A text key with no HasColumnName override would be named Id; here it is
                    // mapped to id, matching the snake_case names of the other columns.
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

                    // SQLite has no native date type, so EF Core's SQLite provider stores every
                    // DateTimeOffset in this schema as text. Range filters and sorting in SQL
                    // compare that text, not instants.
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

                    // Stored as a 64-bit SQLite INTEGER, so file sizes beyond the 32-bit range fit
                    // without overflow.
                    b.Property<long>("Size")
                        .HasColumnType("INTEGER")
                        .HasColumnName("size");

                    b.Property<string>("TrackBaseName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("track_base_name");

                    // The only optional column in this table; nothing in the schema ties its
                    // presence to a particular method value.
                    b.Property<string>("TrashedPath")
                        .HasColumnType("TEXT")
                        .HasColumnName("trashed_path");

                    b.HasKey("Id");

                    // Speeds lookups of removals by session. session_name is plain text with no
                    // foreign key, so the database does not check that it matches any session row.
                    b.HasIndex("SessionName");

                    b.ToTable("session_archive_removals", t =>
                        {
                            // SQLite rejects any insert or update whose method is outside the
                            // three listed values. The default BINARY collation compares
                            // case-sensitively, so 'Trash' fails where 'trash' passes.
                            t.HasCheckConstraint("CK_session_archive_removals_method", "method IN ('trash','permanent','unknown')");
                        });
                });

            // Download sessions. Each row links to a required index snapshot, an optional template
            // and an optional earlier session it was derived from, and is the parent of queue
            // entries, edits and track sources.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSession", b =>
                {
                    // With no HasColumnName, this column keeps the property name Id. As a long
                    // INTEGER key with value generation on add, SQLite assigns it on insert and EF
                    // reads it back into the entity.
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

                    // Nullable self-reference. The relationship block below adds a Restrict
                    // foreign key to download_sessions, so a session that others were derived from
                    // cannot be deleted while they remain.
                    b.Property<long?>("DerivedFromSessionId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("derived_from_session_id");

                    b.Property<string>("FiltersSnapshot")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("filters_snapshot");

                    // Required and also a foreign key to resolved_index_cache.content_hash, added
                    // in the relationship pass. The cache row with this exact hash must therefore
                    // exist before, or be saved together with, the session that names it.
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

                    // Optional link to session_templates. Deleting the template sets this back to
                    // null instead of removing the session.
                    b.Property<long?>("TemplateId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("template_id");

                    b.HasKey("Id");

                    // These three single-column indexes back the three foreign keys, so checks
                    // made on deleting a parent row do not scan the whole table.
                    b.HasIndex("DerivedFromSessionId");

                    b.HasIndex("IndexSnapshotHash");

                    b.HasIndex("TemplateId");

                    // A null table builder means the table gets no check constraints.
                    b.ToTable("download_sessions", (string)null);
                });

            // Edit history of a session. Each row records which field changed, the diff text and
            // the time. Rows are deleted together with their session through the Cascade
            // relationship below.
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

                    // Restricted by the check constraint below to 'target' or 'filters'. An edit
                    // to any other kind of setting cannot be stored here under another label.
                    b.Property<string>("Field")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("field");

                    b.Property<long>("SessionId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("session_id");

                    b.HasKey("Id");

                    // Backs the session_id foreign key and the per-session listing of edits.
                    b.HasIndex("SessionId");

                    b.ToTable("download_session_edits", t =>
                        {
                            t.HasCheckConstraint("CK_download_session_edits_field", "field IN ('target','filters')");
                        });
                });

            // Export records. Each ties one track to a target, a normalised location and an alias
            // style, and tracks the copy's lifecycle through the state column. Two filtered unique
            // indexes prevent duplicate active exports.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.ExportRecord", b =>
                {
                    // The text primary key export_id has no value generation, so the caller must
                    // create it before insert.
                    b.Property<string>("ExportId")
                        .HasColumnType("TEXT")
                        .HasColumnName("export_id");

                    // Because the database default 0 equals the CLR default of int, EF omits this
                    // column from the INSERT when the value is 0 and SQLite writes 0 anyway.
                    // Either way it takes part in both unique indexes.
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

                    // When the property is null, EF omits the column and SQLite writes the text
                    // [], so the required column is never null even if the code never set it.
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

                    // The unique indexes use location_norm, not location. Two records whose raw
                    // location strings differ but hold the same location_norm therefore collide.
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

                    // A null string equals the CLR default, so EF leaves the column out of the
                    // INSERT and SQLite stores an empty string. StyleKey and TargetHash below
                    // follow the same rule. A record created without a hash therefore holds ""
                    // rather than null.
                    b.Property<string>("SourceHash")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("")
                        .HasColumnName("source_hash");

                    b.Property<string>("SourceSession")
                        .HasColumnType("TEXT")
                        .HasColumnName("source_session");

                    // Required, and limited by CK_export_records_state to eight values. Five of
                    // these count as active in the two filtered unique indexes; 'cancelled',
                    // 'failed' and 'replaced' do not.
                    b.Property<string>("State")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("state");

                    b.Property<string>("StyleKey")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("")
                        .HasColumnName("style_key");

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

                    // Part of ux_export_records_content_active. Two active records saved without a
                    // target hash both store "", so they compare equal in that index.
                    b.Property<string>("TargetHash")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("")
                        .HasColumnName("target_hash");

                    // Holds a tick count as a 64-bit integer. Comparing it with a file time only
                    // works when both sides use the same UTC tick basis.
                    b.Property<long?>("TargetMtimeUtcTicks")
                        .HasColumnType("INTEGER")
                        .HasColumnName("target_mtime_utc_ticks");

                    b.Property<long?>("TargetSize")
                        .HasColumnType("INTEGER")
                        .HasColumnName("target_size");

                    // Required link to tracks with Restrict on delete. A track that has any export
                    // record, even a cancelled one, cannot be deleted until those records are
                    // removed.
                    b.Property<long>("TrackId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("track_id");

                    b.Property<string>("TribaseTrackId")
                        .HasColumnType("TEXT")
                        .HasColumnName("tribase_track_id");

                    b.Property<DateTimeOffset>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.Property<string>("XmlColour")
                        .HasColumnType("TEXT")
                        .HasColumnName("xml_colour");

                    b.Property<string>("XmlComments")
                        .HasColumnType("TEXT")
                        .HasColumnName("xml_comments");

                    b.Property<string>("XmlGroups")
                        .HasColumnType("TEXT")
                        .HasColumnName("xml_groups");

                    b.Property<int?>("XmlRating")
                        .HasColumnType("INTEGER")
                        .HasColumnName("xml_rating");

                    b.Property<string>("XmlSnapshotKey")
                        .HasColumnType("TEXT")
                        .HasColumnName("xml_snapshot_key");

                    b.Property<string>("XmlTokenReport")
                        .HasColumnType("TEXT")
                        .HasColumnName("xml_token_report");

                    b.HasKey("ExportId");

                    // At most one active record may exist per (target, location_norm,
                    // alias_style_id). Rows in 'cancelled', 'failed' or 'replaced' fall outside
                    // the filter. For example, a 'failed' and a 'planned' row may share a place,
                    // but inserting a second 'planned' row there fails. The old row must therefore
                    // leave the active set before a new active one is inserted at the same place.
                    b.HasIndex("Target", "LocationNorm", "AliasStyleId")
                        .IsUnique()
                        .HasDatabaseName("ux_export_records_place_active")
                        .HasFilter("state IN ('planned','copied','tagged','ready_for_import','needs_decision')");

                    // Non-unique index for finding a track's records per target and state; no
                    // uniqueness is enforced by it.
                    b.HasIndex("TrackId", "Target", "State")
                        .HasDatabaseName("idx_export_records_track_state");

                    // Same filter as the place index, but the key also includes track_id and
                    // target_hash.
                    b.HasIndex("TrackId", "Target", "LocationNorm", "AliasStyleId", "TargetHash")
                        .IsUnique()
                        .HasDatabaseName("ux_export_records_content_active")
                        .HasFilter("state IN ('planned','copied','tagged','ready_for_import','needs_decision')");

                    b.ToTable("export_records", t =>
                        {
                            // Any state outside these eight values is rejected on insert or
                            // update, including differently cased spellings such as 'Planned'.
                            t.HasCheckConstraint("CK_export_records_state", "state IN ('planned','copied','tagged','ready_for_import','needs_decision','cancelled','failed','replaced')");
                        });
                });

            // File operations within a session. Each row carries a caller-supplied text id, a
            // kind, source and optional destination paths, a state and start/finish times.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.FileOperation", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("DestinationPath")
                        .HasColumnType("TEXT")
                        .HasColumnName("destination_path");

                    // Nullable, so an operation row can be written before it finishes and
                    // completed later.
                    b.Property<DateTimeOffset?>("FinishedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("finished_at");

                    // Kind is required free text; unlike state, no check constraint limits its
                    // values.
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

                    // Plain text with no foreign key, so the database does not tie operations to
                    // any session or track row.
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

                    // Non-unique composite index. It serves queries for a track's operations by
                    // session, base name and state, in that column order.
                    b.HasIndex("SessionName", "TrackBaseName", "State")
                        .HasDatabaseName("idx_file_operations_track_state");

                    b.ToTable("file_operations", t =>
                        {
                            // State must be one of six values. Spelling differences are rejected,
                            // since the comparison is case-sensitive text.
                            t.HasCheckConstraint("CK_file_operations_state", "state IN ('planned','done','skipped_locked','failed','interrupted','missing')");
                        });
                });

            // A single-column id table with a completion time.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.IdentityBackfillMark", b =>
                {
                    // Unlike the other long keys, this one declares no value generation, so the
                    // row is stored with whatever id the code assigns rather than one SQLite
                    // allocates.
                    b.Property<long>("Id")
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<DateTimeOffset>("DoneAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("done_at");

                    b.HasKey("Id");

                    b.ToTable("identity_backfill", (string)null);
                });

            // Metadata observations. Each row holds one provider's payload for a track, with an
            // optional confidence and provider reference. Rows are removed with their track by
            // cascade, but track_metadata rows citing them restrict their deletion.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.MetadataObservation", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Stored as SQLite REAL and nullable, so an observation may carry no
                    // confidence value at all.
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

                    // Backs the track_id foreign key, so the cascade on track deletion and
                    // per-track listings do not scan the table.
                    b.HasIndex("TrackId");

                    b.ToTable("metadata_observations", (string)null);
                });

            // Pool aliases. These are up to three ordered alternatives per pool entry, each with
            // optional query, format and minimum quality, an enabled flag and the time its last
            // transfer failed.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolAlias", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<DateTimeOffset>("AddedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("added_at");

                    // With a database default of true, EF treats the CLR default false as unset
                    // and omits the column, so SQLite stores true. A new alias saved with Enabled
                    // = false is therefore stored enabled. Only an update after insert stores
                    // false.
                    b.Property<bool>("Enabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true)
                        .HasColumnName("enabled");

                    b.Property<string>("Format")
                        .HasColumnType("TEXT")
                        .HasColumnName("format");

                    b.Property<string>("MinQuality")
                        .HasColumnType("TEXT")
                        .HasColumnName("min_quality");

                    b.Property<long>("PoolEntryId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("pool_entry_id");

                    b.Property<int>("Position")
                        .HasColumnType("INTEGER")
                        .HasColumnName("position");

                    b.Property<string>("Query")
                        .HasColumnType("TEXT")
                        .HasColumnName("query");

                    b.Property<DateTimeOffset?>("TransferFailedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("transfer_failed_at");

                    b.HasKey("Id");

                    // Together with the check constraint below, this unique pair allows positions
                    // 1, 2 and 3 once each per entry. A fourth alias fails either on the range
                    // (position 4) or on a duplicate position.
                    b.HasIndex("PoolEntryId", "Position")
                        .IsUnique();

                    b.ToTable("pool_aliases", t =>
                        {
                            // Position 0 or 4 is rejected. Shifting aliases therefore has to stay
                            // within 1 to 3 and avoid colliding with the unique index mid-update.
                            t.HasCheckConstraint("CK_pool_aliases_position", "position BETWEEN 1 AND 3");
                        });
                });

            // One prompt row per base name within a pool session, in one of three states.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolAliasPrompt", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<string>("BaseName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("base_name");

                    b.Property<long>("PoolSessionId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("pool_session_id");

                    b.Property<DateTimeOffset>("Since")
                        .HasColumnType("TEXT")
                        .HasColumnName("since");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("state");

                    b.HasKey("Id");

                    // Unique per (pool_session_id, base_name). Adding a second prompt for the same
                    // name fails, so callers must update the existing row.
                    b.HasIndex("PoolSessionId", "BaseName")
                        .IsUnique();

                    b.ToTable("pool_alias_prompts", t =>
                        {
                            // Allowed states are 'waiting', 'deferred' and 'muted'; any other text
                            // is rejected.
                            t.HasCheckConstraint("CK_pool_alias_prompts_state", "state IN ('waiting','deferred','muted')");
                        });
                });

            // Pool entries. These are the ordered rows of a pool session, holding title, artist
            // and duration with flags for hand-edited fields, an origin, and optional links to a
            // track and to a track_identity id.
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

                    // Booleans are stored as INTEGER 0 or 1, the values the filtered index on
                    // track_dj_style_profiles relies on as well.
                    b.Property<bool>("ArtistEdited")
                        .HasColumnType("INTEGER")
                        .HasColumnName("artist_edited");

                    // The CLR default 0 counts as unset, so EF omits it and SQLite writes 1. An
                    // explicit 0 on insert is therefore also stored as 1.
                    b.Property<int>("DefinitionVersion")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(1)
                        .HasColumnName("definition_version");

                    b.Property<DateTimeOffset?>("DisabledAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("disabled_at");

                    b.Property<bool>("DurationEdited")
                        .HasColumnType("INTEGER")
                        .HasColumnName("duration_edited");

                    b.Property<int?>("DurationMs")
                        .HasColumnType("INTEGER")
                        .HasColumnName("duration_ms");

                    // No foreign key is declared for identity_id, so the database does not check
                    // that it points at a track_identity row.
                    b.Property<long?>("IdentityId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("identity_id");

                    b.Property<string>("MergeKey")
                        .HasColumnType("TEXT")
                        .HasColumnName("merge_key");

                    b.Property<long>("PoolSessionId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("pool_session_id");

                    b.Property<int>("Position")
                        .HasColumnType("INTEGER")
                        .HasColumnName("position");

                    // The database default false equals the CLR default, so omitting the column
                    // and writing false give the same result.
                    b.Property<bool>("RepairOpen")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false)
                        .HasColumnName("repair_open");

                    // Required; the check constraint below allows only 'spotify', 'manual' or
                    // 'csv'.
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

                    // Optional link to tracks. Deleting the track sets this to null and keeps the
                    // pool entry.
                    b.Property<long?>("TrackId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("track_id");

                    b.HasKey("Id");

                    b.HasIndex("TrackId");

                    // Non-unique, so two entries of one pool session may share a position;
                    // ordering within ties is not fixed by the database.
                    b.HasIndex("PoolSessionId", "Position");

                    // Two entries in the same pool session cannot share a Spotify id. Entries
                    // without one are left out of the index entirely, so any number of them may
                    // coexist.
                    b.HasIndex("PoolSessionId", "SpotifyId")
                        .IsUnique()
                        .HasFilter("spotify_id IS NOT NULL");

                    b.ToTable("pool_entries", t =>
                        {
                            t.HasCheckConstraint("CK_pool_entries_source", "source IN ('spotify','manual','csv')");
                        });
                });

            // Pool rounds. Each row logs one search round for a base name in a pool session, with
            // its origin, outcome and failed-transfer count.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolRound", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<DateTimeOffset>("At")
                        .HasColumnType("TEXT")
                        .HasColumnName("at");

                    b.Property<string>("BaseName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("base_name");

                    b.Property<string>("Origin")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("origin");

                    b.Property<string>("Outcome")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("outcome");

                    b.Property<long>("PoolSessionId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("pool_session_id");

                    // The default 0 equals the CLR default, so a round saved without a count
                    // stores 0.
                    b.Property<int>("TransfersFailed")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0)
                        .HasColumnName("transfers_failed");

                    b.HasKey("Id");

                    // Non-unique. Its column order suits counting a base name's rounds per outcome
                    // within one pool session.
                    b.HasIndex("PoolSessionId", "BaseName", "Outcome");

                    b.ToTable("pool_rounds", t =>
                        {
                            // Outcome must be 'no_match', 'transfer_failed' or 'downloaded'.
                            t.HasCheckConstraint("CK_pool_rounds_outcome", "outcome IN ('no_match','transfer_failed','downloaded')");
                        });
                });

            // Pool sessions. One row per folder, holding its display name and optional seeding
            // details, and parent of entries, prompts, rounds and transfer states.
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

                    // Unique folder_key means one pool session per key; folder_name may repeat
                    // across sessions.
                    b.HasIndex("FolderKey")
                        .IsUnique();

                    // Deleting a pool session is restricted by four child tables, so its entries,
                    // prompts, rounds and transfer states must all go first.
                    b.ToTable("pool_sessions", (string)null);
                });

            // Pool transfer states. One row per base name within a pool session.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolTransferState", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<string>("BaseName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("base_name");

                    // Required date; only state_since is optional in this table.
                    b.Property<DateTimeOffset>("CounterFrom")
                        .HasColumnType("TEXT")
                        .HasColumnName("counter_from");

                    b.Property<long>("PoolSessionId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("pool_session_id");

                    b.Property<int?>("Q")
                        .HasColumnType("INTEGER")
                        .HasColumnName("q");

                    b.Property<DateTimeOffset?>("StateSince")
                        .HasColumnType("TEXT")
                        .HasColumnName("state_since");

                    b.HasKey("Id");

                    // Unique per (pool_session_id, base_name). A second row for the same pair is
                    // rejected, so updates must target the existing one.
                    b.HasIndex("PoolSessionId", "BaseName")
                        .IsUnique();

                    b.ToTable("pool_transfer_states", (string)null);
                });

            // Queue entries. These are the ordered tracks of a download session, with title,
            // artist, duration, source playlist and claim/heartbeat columns, and are deleted with
            // their session by cascade.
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

                    // Both claimed_by and heartbeat_utc are nullable, so an entry can sit in the
                    // queue with neither set.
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

                    // Non-unique, so the database does not stop two entries of one session from
                    // holding the same position.
                    b.HasIndex("SessionId", "Position")
                        .HasDatabaseName("idx_queue_entries_session_position");

                    b.ToTable("queue_entries", (string)null);
                });

            // Resolved index cache rows. Each is keyed by a content hash and holds the positions
            // text and the time it was resolved.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.ResolvedIndexCacheEntry", b =>
                {
                    // The text primary key is also the principal key of
                    // download_sessions.index_snapshot_hash. A cache row cannot be deleted while
                    // any session references it.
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

            // Row identities. These map a (folder key, row key) pair to an identity id and a name
            // key.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.RowIdentity", b =>
                {
                    b.Property<string>("FolderKey")
                        .HasColumnType("TEXT")
                        .HasColumnName("folder_key");

                    b.Property<string>("RowKey")
                        .HasColumnType("TEXT")
                        .HasColumnName("row_key");

                    // No foreign key is declared, so identity_id is not checked against
                    // track_identity.
                    b.Property<long>("IdentityId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("identity_id");

                    b.Property<string>("NameKey")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("name_key");

                    // Composite key: the same row key may appear under different folder keys, but
                    // only once per folder key.
                    b.HasKey("FolderKey", "RowKey");

                    b.ToTable("row_identity", (string)null);
                });

            // Session archive. One row per session name with the archive directory name and time.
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

                    // Keyed by session name alone, so archiving the same session name twice
                    // requires updating the existing row.
                    b.HasKey("SessionName");

                    b.ToTable("session_archive", (string)null);
                });

            // Session templates. Each holds a name, target, filters and target kind, and is
            // referenced optionally by download sessions.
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

                    // When the property is null, EF omits it and SQLite stores 'playlist'. The
                    // check constraint below then allows only 'playlist' or 'selection'.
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

                    b.ToTable("session_templates", t =>
                        {
                            t.HasCheckConstraint("CK_session_templates_target_kind", "target_kind IN ('playlist','selection')");
                        });
                });

            // Review state of a track file within a session. Each row is identified by session
            // name, track base name and slot, with its decision time and relative path.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.SessionTrackState", b =>
                {
                    b.Property<string>("SessionName")
                        .HasColumnType("TEXT")
                        .HasColumnName("session_name");

                    b.Property<string>("TrackBaseName")
                        .HasColumnType("TEXT")
                        .HasColumnName("track_base_name");

                    b.Property<string>("Slot")
                        .HasColumnType("TEXT")
                        .HasColumnName("slot");

                    b.Property<string>("AttemptId")
                        .HasColumnType("TEXT")
                        .HasColumnName("attempt_id");

                    // Nullable, so a row in 'pending' state can exist without a decision time.
                    b.Property<DateTimeOffset?>("DecidedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("decided_at");

                    b.Property<string>("RelativePath")
                        .HasColumnType("TEXT")
                        .HasColumnName("relative_path");

                    b.Property<string>("ReviewState")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("review_state");

                    b.Property<DateTimeOffset>("StateChangedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("state_changed_at");

                    // Three-part key. Each track base name in a session can have at most one row
                    // per slot.
                    b.HasKey("SessionName", "TrackBaseName", "Slot");

                    b.ToTable("session_track_state", t =>
                        {
                            // Review states are limited to 'pending', 'accepted', 'rejected' and
                            // 'kept_bad'.
                            t.HasCheckConstraint("CK_session_track_state_review_state", "review_state IN ('pending','accepted','rejected','kept_bad')");

                            // With only two slot values allowed, a track base name has at most two
                            // rows per session, one 'primary' and one 'alternative'.
                            t.HasCheckConstraint("CK_session_track_state_slot", "slot IN ('primary','alternative')");
                        });
                });

            // Tracks. Each holds title, artist, duration and a lifecycle state, with optional
            // Spotify id, content hash and accepted source. Tracks are the parent of sources,
            // metadata, observations, style profiles, pool entries and export records.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.Track", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Optional link to track_sources with Restrict. A source that is some track's
                    // accepted source cannot be deleted while that link is set.
                    b.Property<long?>("AcceptedSourceId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("accepted_source_id");

                    b.Property<string>("Artist")
                        .HasColumnType("TEXT")
                        .HasColumnName("artist");

                    // Stored as a BLOB and nullable. When present, it must be unique across all
                    // tracks, per ux_tracks_content_hash.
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

                    // A null state is omitted on insert, so SQLite writes 'candidate'. That is one
                    // of the eight values the check constraint allows.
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

                    // No two tracks may store the same non-null content hash. The filter keeps
                    // rows without a hash out of the index.
                    b.HasIndex("ContentHash")
                        .IsUnique()
                        .HasDatabaseName("ux_tracks_content_hash")
                        .HasFilter("content_hash IS NOT NULL");

                    // No two tracks may share a non-null Spotify id. Tracks without one are
                    // excluded, so any number of them may exist.
                    b.HasIndex("SpotifyId")
                        .IsUnique()
                        .HasDatabaseName("ux_tracks_spotify_id")
                        .HasFilter("spotify_id IS NOT NULL");

                    b.ToTable("tracks", t =>
                        {
                            // Any state outside these eight lower-case values, including
                            // differently cased spellings, is rejected on write.
                            t.HasCheckConstraint("CK_tracks_state", "state IN ('candidate','downloading','quarantine','rejected','accepted','tagged','exporting','exported')");
                        });
                });

            // DJ style profiles. One row per (track, style) with optional energy, rate, strength
            // and set time, and a flag marking the track's default style.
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

                    // The database default false equals the CLR default, so profiles saved without
                    // setting the flag are non-default.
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

                    // Composite key. A track may have many styles, but each style only once.
                    b.HasKey("TrackId", "Style");

                    // At most one default profile per track. For example, if track 7 already has
                    // style A with is_default = 1, saving style B with is_default = 1 fails until
                    // A is cleared. The order of writes when switching defaults therefore matters.
                    b.HasIndex("TrackId")
                        .IsUnique()
                        .HasDatabaseName("idx_track_dj_style_profiles_default")
                        .HasFilter("is_default = 1");

                    b.ToTable("track_dj_style_profiles", t =>
                        {
                            // Null is allowed. Otherwise energy must lie in 1 to 3, so 0 or 4 is
                            // rejected.
                            t.HasCheckConstraint("CK_track_dj_style_profiles_energy", "energy IS NULL OR energy BETWEEN 1 AND 3");

                            // Null is allowed. Otherwise rate must lie in 1 to 5.
                            t.HasCheckConstraint("CK_track_dj_style_profiles_rate", "rate IS NULL OR rate BETWEEN 1 AND 5");

                            // Null is allowed. Otherwise strength must lie in 1 to 3.
                            t.HasCheckConstraint("CK_track_dj_style_profiles_strength", "strength IS NULL OR strength BETWEEN 1 AND 3");
                        });
                });

            // Track identities. Each holds a normalised artist and title, an optional Spotify id
            // and duration, and a creation time.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackIdentity", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<int?>("DurationMs")
                        .HasColumnType("INTEGER")
                        .HasColumnName("duration_ms");

                    b.Property<string>("NormArtist")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("norm_artist");

                    b.Property<string>("NormTitle")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("norm_title");

                    b.Property<string>("SpotifyId")
                        .HasColumnType("TEXT")
                        .HasColumnName("spotify_id");

                    b.HasKey("Id");

                    // Non-unique, so several identity rows may share one Spotify id.
                    b.HasIndex("SpotifyId");

                    // Non-unique composite index. It serves lookups by normalised artist, or by
                    // artist and title together, without preventing duplicates.
                    b.HasIndex("NormArtist", "NormTitle");

                    b.ToTable("track_identity", (string)null);
                });

            // Track locks. One row per track base name within a session, with the time it was
            // locked.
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

                    // Composite key. Taking a lock that already exists fails on the key, so a
                    // second lock on the same pair cannot be inserted.
                    b.HasKey("SessionName", "TrackBaseName");

                    b.ToTable("track_locks", (string)null);
                });

            // Approved track metadata. One value per field per track, with its origin kind,
            // optional origin observation, approval time and optional written time.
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
                    // cannot be deleted while a field value still cites it.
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

                    // Composite key. Approving a new value for a field the track already has must
                    // update this row rather than insert another.
                    b.HasKey("TrackId", "Field");

                    b.HasIndex("OriginId");

                    b.ToTable("track_metadata", t =>
                        {
                            // origin_kind must be 'provider', 'analysis' or 'manual'.
                            t.HasCheckConstraint("CK_track_metadata_origin_kind", "origin_kind IN ('provider','analysis','manual')");
                        });
                });

            // Track sources. These are places a track may be fetched from, unique per (track,
            // kind, locator), with attempt and success counters, timestamps, expected size and
            // duration, and a state.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSource", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Default 0 equals the CLR default, so new sources start with zero attempts;
                    // the successes column below behaves the same way.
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

                    // Optional link to download_sessions with Restrict. A session cannot be
                    // deleted while any source still names it.
                    b.Property<long?>("SessionId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("session_id");

                    // When the property is null, EF omits it and SQLite writes 'candidate', one of
                    // the four states the check constraint allows.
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

                    // Non-unique index suited to picking a track's sources by state.
                    b.HasIndex("TrackId", "State")
                        .HasDatabaseName("idx_src_try");

                    // Unique per (track_id, kind, locator). Recording the same locator again for
                    // the same track and kind fails, so callers must look up and update the
                    // existing source.
                    b.HasIndex("TrackId", "Kind", "Locator")
                        .IsUnique()
                        .HasDatabaseName("ux_track_sources_track_kind_locator");

                    b.ToTable("track_sources", t =>
                        {
                            // State must be 'materialized', 'candidate', 'stale' or 'dead'.
                            t.HasCheckConstraint("CK_track_sources_state", "state IN ('materialized','candidate','stale','dead')");
                        });
                });

            // Track source attempts. Each records one attempt on a source, with its time, optional
            // kind and origin, and a required outcome.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSourceAttempt", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("AttemptedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("attempted_at");

                    b.Property<string>("Kind")
                        .HasColumnType("TEXT")
                        .HasColumnName("kind");

                    b.Property<string>("Origin")
                        .HasColumnType("TEXT")
                        .HasColumnName("origin");

                    b.Property<string>("Outcome")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("outcome");

                    b.Property<long>("SourceId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("source_id");

                    b.HasKey("Id");

                    // Non-unique index. Its column order lets a source's attempts be found and
                    // ranged by attempt time without a full scan.
                    b.HasIndex("SourceId", "AttemptedAt")
                        .HasDatabaseName("idx_source_attempts_prune");

                    b.ToTable("track_source_attempts", (string)null);
                });

            // Start of the relationship pass. Each block below adds foreign keys to an entity
            // already declared above.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSession", b =>
                {
                    // Self-reference. A session from which other sessions were derived cannot be
                    // deleted while they still point at it.
                    b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                        .WithMany()
                        .HasForeignKey("DerivedFromSessionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Required, with Restrict. The resolved_index_cache row must exist when the
                    // session is written and cannot be removed while referenced.
                    b.HasOne("EvdaVo.HydraTION.Data.ResolvedIndexCacheEntry", null)
                        .WithMany()
                        .HasForeignKey("IndexSnapshotHash")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // SetNull: deleting a template clears template_id in every session that used
                    // it.
                    b.HasOne("EvdaVo.HydraTION.Data.SessionTemplate", null)
                        .WithMany()
                        .HasForeignKey("TemplateId")
                        .OnDelete(DeleteBehavior.SetNull);
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSessionEdit", b =>
                {
                    // Cascade: deleting a download session also deletes its edit rows.
                    b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.ExportRecord", b =>
                {
                    // Restrict: a track with any export record cannot be deleted. This holds even
                    // though track deletion cascades to several other tables.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.MetadataObservation", b =>
                {
                    // Cascade: deleting a track deletes its observations. Such a delete is still
                    // blocked by any export record or accepted-source link that restricts it.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolAlias", b =>
                {
                    // Restrict: a pool entry cannot be deleted while any of its aliases remain.
                    b.HasOne("EvdaVo.HydraTION.Data.PoolEntry", null)
                        .WithMany()
                        .HasForeignKey("PoolEntryId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolAliasPrompt", b =>
                {
                    // Restrict: prompts must be removed before their pool session can be deleted.
                    b.HasOne("EvdaVo.HydraTION.Data.PoolSession", null)
                        .WithMany()
                        .HasForeignKey("PoolSessionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolEntry", b =>
                {
                    // Restrict: a pool session with entries cannot be deleted.
                    b.HasOne("EvdaVo.HydraTION.Data.PoolSession", null)
                        .WithMany()
                        .HasForeignKey("PoolSessionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // SetNull: deleting a track keeps its pool entries and clears their track_id.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.SetNull);
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolRound", b =>
                {
                    // Restrict: rounds block deletion of their pool session.
                    b.HasOne("EvdaVo.HydraTION.Data.PoolSession", null)
                        .WithMany()
                        .HasForeignKey("PoolSessionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolTransferState", b =>
                {
                    // Restrict: transfer-state rows block deletion of their pool session.
                    b.HasOne("EvdaVo.HydraTION.Data.PoolSession", null)
                        .WithMany()
                        .HasForeignKey("PoolSessionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.QueueEntry", b =>
                {
                    // Cascade: deleting a download session removes its queue entries. Any track
                    // sources referencing the session still block the delete.
                    b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.Track", b =>
                {
                    // Restrict: the source named as a track's accepted source cannot be deleted
                    // until accepted_source_id is changed or cleared.
                    b.HasOne("EvdaVo.HydraTION.Data.TrackSource", null)
                        .WithMany()
                        .HasForeignKey("AcceptedSourceId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackDjStyleProfile", b =>
                {
                    // Cascade: deleting a track removes all its style profiles.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackMetadataField", b =>
                {
                    // Restrict: an observation cited as a field's origin cannot be deleted on its
                    // own.
                    b.HasOne("EvdaVo.HydraTION.Data.MetadataObservation", null)
                        .WithMany()
                        .HasForeignKey("OriginId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Cascade: deleting a track removes all its approved metadata fields.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSource", b =>
                {
                    // Optional Restrict link: sources tied to a session block that session's
                    // deletion, unlike its queue entries and edits.
                    b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Cascade: deleting a track deletes its sources, and in turn their attempts
                    // via the block below.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSourceAttempt", b =>
                {
                    // Cascade: deleting a source removes its attempt history.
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
