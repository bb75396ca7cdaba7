/*
 * Adds the nullable TEXT column source_session to export_records in Up and drops it in Down, so
 * the two methods are exact inverses and can be applied and rolled back in either direction. EF
 * Core's migrator finds this class through the DbContext attribute and runs it in the order of the
 * id in the Migration attribute, relative to the other migrations of DownloaderDbContext.
 * BuildTargetModel never touches the database. It describes every entity as it stands once Up has
 * run: tables, column names and types, defaults, check constraints, filtered unique indexes and
 * delete rules. EF reads it as the starting point when the model is next compared for changes, so
 * it must match what Up leaves behind.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using EvdaVo.HydraTION.Data;

#nullable disable

namespace EvdaVo.HydraTION.Data.Migrations
{
    [DbContext(typeof(DownloaderDbContext))]
    [Migration("20261202235923_E13aStrazWlasciciela")]
    public partial class E13aStrazWlasciciela : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite can add a nullable column with no default directly. Every export row that
            // already exists then reads NULL here, and only rows written after this step can hold
            // a session value. A NOT NULL column would need a non-null default for those existing
            // rows, or SQLite would refuse to add it.
            migrationBuilder.AddColumn<string>(
                name: "source_session",
                table: "export_records",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Undoes Up and touches nothing else. Any values stored in source_session are lost on
            // rollback and are not brought back if Up runs again, which re-adds the column empty.
            migrationBuilder.DropColumn(
                name: "source_session",
                table: "export_records");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records which EF Core version the model was described with. It is metadata for the
            // tooling and creates nothing in the database.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            // Each row logs one file removed from a session archive. Its five required text
            // columns reject NULL, and trashed_path is the only optional text.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.ArchiveRemoval", b =>
                {
                    // The key is TEXT with no value generation, so the caller must set Id before
                    // the row is inserted. A duplicate Id fails on the primary key.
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

                    // SQLite has no date type, so DateTimeOffset values are stored as TEXT. Both
                    // timestamps here are non-nullable value types and therefore NOT NULL columns.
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

                    // Size is a 64-bit INTEGER, so a file larger than 2,147,483,647 bytes (the int
                    // limit, about 2 GiB) still fits.
                    b.Property<long>("Size")
                        .HasColumnType("INTEGER")
                        .HasColumnName("size");

                    b.Property<string>("TrackBaseName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("track_base_name");

                    b.Property<string>("TrashedPath")
                        .HasColumnType("TEXT")
                        .HasColumnName("trashed_path");

                    b.HasKey("Id");

                    // This index is non-unique, so one session can have many removals, and listing
                    // them by session_name is an index lookup rather than a table scan.
                    b.HasIndex("SessionName");

                    b.ToTable("session_archive_removals", null, t =>
                        {
                            // A method outside the three listed strings makes SQLite reject the
                            // INSERT or UPDATE. Because method is also NOT NULL, every stored row
                            // holds one of them.
                            t.HasCheckConstraint("CK_session_archive_removals_method", "method IN ('trash','permanent','unknown')");
                        });
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSession", b =>
                {
                    // No column name is given, so this key's column is called Id, not the
                    // lowercase snake_case used by the other columns. Raw SQL must use that
                    // spelling. SQLite fills the INTEGER key on insert.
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

                    // This is a nullable reference to another row of the same table. The Restrict
                    // rule further down stops a session from being deleted while another session
                    // still points at it.
                    b.Property<long?>("DerivedFromSessionId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("derived_from_session_id");

                    b.Property<string>("FiltersSnapshot")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("filters_snapshot");

                    // This is a required key into resolved_index_cache.content_hash. The matching
                    // cache row has to exist before a session that names it is inserted, or the
                    // foreign key rejects the insert.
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

                    // This is an optional link to session_templates. The SetNull rule below sets
                    // it back to NULL when the template is deleted, and the session itself is
                    // kept.
                    b.Property<long?>("TemplateId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("template_id");

                    b.HasKey("Id");

                    // Each foreign key column gets its own index. The RESTRICT and SET NULL checks
                    // that run when a parent row is deleted can then find the children without
                    // scanning download_sessions.
                    b.HasIndex("DerivedFromSessionId");

                    b.HasIndex("IndexSnapshotHash");

                    b.HasIndex("TemplateId");

                    b.ToTable("download_sessions", (string)null);
                });

            // Each row records one change to a session. The check constraint limits field to
            // 'target' or 'filters', and the cascade rule further down deletes the edits along
            // with their session.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSessionEdit", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // diff is required TEXT with no format check. Its structure is kept only by
                    // the code that writes it.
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

                    // This index on session_id serves both the cascade delete from
                    // download_sessions and lookups of one session's edits.
                    b.HasIndex("SessionId");

                    b.ToTable("download_session_edits", null, t =>
                        {
                            t.HasCheckConstraint("CK_download_session_edits_field", "field IN ('target','filters')");
                        });
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.ExportRecord", b =>
                {
                    // ExportId is a TEXT key with no value generation, so every export record
                    // needs an id from the caller before it is saved.
                    b.Property<string>("ExportId")
                        .HasColumnType("TEXT")
                        .HasColumnName("export_id");

                    // With ValueGeneratedOnAdd and HasDefaultValue, EF leaves this column out of
                    // the INSERT while the property still holds its CLR default, and SQLite fills
                    // in 0. Both values are 0 here, so a new record stores 0 either way.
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

                    // This required TEXT column has the database default []. A record saved with
                    // CreatedFiles still null has the column left out of the INSERT, so it is
                    // stored as [] instead of failing the NOT NULL rule.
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

                    // Both location columns are required, but only location_norm takes part in the
                    // unique indexes below. Two records whose raw location differs but whose
                    // location_norm is equal compete for the same slot.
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

                    // This column is required and has a database default, like style_key and
                    // target_hash below. When the property is left null, EF leaves it out of the
                    // INSERT and the default is stored, so the NOT NULL check does not fail.
                    b.Property<string>("SourceHash")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("source_hash")
                        .HasDefaultValue("");

                    // This maps the column added in Up. It is nullable, as declared there, so rows
                    // written before this step keep NULL and still load.
                    b.Property<string>("SourceSession")
                        .HasColumnType("TEXT")
                        .HasColumnName("source_session");

                    // state is matched against the check constraint and against the filters of
                    // both unique indexes below. Changing this value can bring a row into or out
                    // of those uniqueness rules.
                    b.Property<string>("State")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("state");

                    b.Property<string>("StyleKey")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("style_key")
                        .HasDefaultValue("");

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

                    // This is a nullable 64-bit INTEGER, as is target_size. NULL means no value is
                    // stored, which is distinct from 0.
                    b.Property<long?>("TargetMtimeUtcTicks")
                        .HasColumnType("INTEGER")
                        .HasColumnName("target_mtime_utc_ticks");

                    b.Property<long?>("TargetSize")
                        .HasColumnType("INTEGER")
                        .HasColumnName("target_size");

                    b.Property<long>("TrackId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("track_id");

                    b.Property<string>("TribaseTrackId")
                        .HasColumnType("TEXT")
                        .HasColumnName("tribase_track_id");

                    b.Property<DateTimeOffset>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    // All xml_* columns are optional. xml_rating is a nullable INTEGER and the
                    // rest are free TEXT with no check constraint, so their format is kept only by
                    // the code that writes them.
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

                    // This index is unique only among rows in one of the five listed states. Two
                    // 'planned' rows with the same target, location_norm and alias_style_id are
                    // rejected. A 'replaced' or 'failed' row in that slot drops out of the index,
                    // so a new 'planned' row can take the slot. An UPDATE that moves a row back
                    // into an active state can fail here just as an INSERT can.
                    b.HasIndex("Target", "LocationNorm", "AliasStyleId")
                        .IsUnique()
                        .HasDatabaseName("ux_export_records_place_active")
                        .HasFilter("state IN ('planned','copied','tagged','ready_for_import','needs_decision')");

                    // This index is non-unique. Because track_id is its first column, it also
                    // serves lookups by track_id alone or by track_id and target, and it backs the
                    // Restrict foreign key to tracks.
                    b.HasIndex("TrackId", "Target", "State")
                        .HasDatabaseName("idx_export_records_track_state");

                    // This index uses the same active-state filter as the place index, over a
                    // wider column set that ends in target_hash. Uniqueness is checked only while
                    // a row is in one of the five active states.
                    b.HasIndex("TrackId", "Target", "LocationNorm", "AliasStyleId", "TargetHash")
                        .IsUnique()
                        .HasDatabaseName("ux_export_records_content_active")
                        .HasFilter("state IN ('planned','copied','tagged','ready_for_import','needs_decision')");

                    b.ToTable("export_records", null, t =>
                        {
                            // The eight allowed states are the five active ones in the index
                            // filters plus cancelled, failed and replaced. A new state has to be
                            // added here. If it should count as active, it must also be added to
                            // both filters, or rows in that state are not held to the uniqueness
                            // rules.
                            t.HasCheckConstraint("CK_export_records_state", "state IN ('planned','copied','tagged','ready_for_import','needs_decision','cancelled','failed','replaced')");
                        });
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.FileOperation", b =>
                {
                    // The caller supplies this TEXT key, as for the other string-keyed tables. A
                    // repeated Id is rejected by the primary key.
                    b.Property<string>("Id")
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("DestinationPath")
                        .HasColumnType("TEXT")
                        .HasColumnName("destination_path");

                    // finished_at, destination_path and note are optional, while started_at, kind,
                    // path and state are required. A row can therefore be written before the
                    // operation has an end time.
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

                    // This index is non-unique, so a track can have several operations in the same
                    // state. Because session_name leads, it also serves lookups by session alone.
                    b.HasIndex("SessionName", "TrackBaseName", "State")
                        .HasDatabaseName("idx_file_operations_track_state");

                    b.ToTable("file_operations", null, t =>
                        {
                            // state must be one of the six listed values. Any other string, such
                            // as a misspelt one, fails the write.
                            t.HasCheckConstraint("CK_file_operations_state", "state IN ('planned','done','skipped_locked','failed','interrupted','missing')");
                        });
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.MetadataObservation", b =>
                {
                    // This key's column is named Id because no column name is given. SQLite fills
                    // it on insert.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Stored as SQLite REAL, an 8-byte float, and allowed to be NULL.
                    b.Property<double?>("Confidence")
                        .HasColumnType("REAL")
                        .HasColumnName("confidence");

                    b.Property<DateTimeOffset>("ObservedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("observed_at");

                    // payload and provider are required TEXT. provider_ref is the only optional
                    // text column of an observation.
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

                    // The index on track_id backs the cascade delete from tracks, which removes a
                    // track's observations along with it.
                    b.HasIndex("TrackId");

                    b.ToTable("metadata_observations", (string)null);
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolAlias", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<DateTimeOffset>("AddedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("added_at");

                    b.Property<bool>("Enabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("enabled")
                        .HasDefaultValue(true);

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

                    // transfer_failed_at is nullable, so NULL and a timestamp are the only two
                    // cases the column can hold.
                    b.Property<DateTimeOffset?>("TransferFailedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("transfer_failed_at");

                    b.HasKey("Id");

                    // Together with the check constraint below, which allows positions 1 to 3,
                    // this unique pair lets a pool entry hold at most three aliases. A fourth must
                    // either reuse a position, which breaks uniqueness, or use 4, which fails the
                    // check.
                    b.HasIndex("PoolEntryId", "Position")
                        .IsUnique();

                    b.ToTable("pool_aliases", null, t =>
                        {
                            t.HasCheckConstraint("CK_pool_aliases_position", "position BETWEEN 1 AND 3");
                        });
                });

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

                    // There is one prompt per base_name within a pool session. A second insert for
                    // the same pair is rejected, so an existing prompt has to be updated in place.
                    b.HasIndex("PoolSessionId", "BaseName")
                        .IsUnique();

                    b.ToTable("pool_alias_prompts", null, t =>
                        {
                            // state must be 'waiting', 'deferred' or 'muted'. Since it is also
                            // required, no other value can be stored.
                            t.HasCheckConstraint("CK_pool_alias_prompts_state", "state IN ('waiting','deferred','muted')");
                        });
                });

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

                    // The three *_edited flags are non-nullable bools stored as INTEGER 0 or 1.
                    // Each must be written as false or true and cannot be NULL.
                    b.Property<bool>("ArtistEdited")
                        .HasColumnType("INTEGER")
                        .HasColumnName("artist_edited");

                    // EF treats 0, the CLR default of int, as "not set" and leaves the column out
                    // of the INSERT. An entry saved with DefinitionVersion 0 is therefore stored
                    // as 1, and a 0 cannot be written on insert.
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

                    b.Property<string>("MergeKey")
                        .HasColumnType("TEXT")
                        .HasColumnName("merge_key");

                    b.Property<long>("PoolSessionId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("pool_session_id");

                    b.Property<int>("Position")
                        .HasColumnType("INTEGER")
                        .HasColumnName("position");

                    // The database default, false, equals the CLR default, so a new entry stores
                    // false unless the property is set to true.
                    b.Property<bool>("RepairOpen")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("repair_open")
                        .HasDefaultValue(false);

                    // source is required and limited to 'spotify', 'manual' or 'csv' by the check
                    // constraint below.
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

                    // This is an optional link to tracks. The SetNull rule below clears it when
                    // the track is deleted, so the pool entry outlives its track.
                    b.Property<long?>("TrackId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("track_id");

                    b.HasKey("Id");

                    b.HasIndex("TrackId");

                    // This index is non-unique, so nothing in the table stops two entries of one
                    // pool session from sharing a position.
                    b.HasIndex("PoolSessionId", "Position");

                    // This index is unique only where spotify_id is not NULL. A pool session
                    // cannot list the same spotify_id twice, but any number of entries without an
                    // id can coexist, because rows outside the filter are never compared.
                    b.HasIndex("PoolSessionId", "SpotifyId")
                        .IsUnique()
                        .HasFilter("spotify_id IS NOT NULL");

                    b.ToTable("pool_entries", null, t =>
                        {
                            t.HasCheckConstraint("CK_pool_entries_source", "source IN ('spotify','manual','csv')");
                        });
                });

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

                    // When EF leaves the column out of the INSERT because the property holds its
                    // CLR default of 0, the database default of 0 is stored. Either way a new
                    // round starts at 0.
                    b.Property<int>("TransfersFailed")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("transfers_failed")
                        .HasDefaultValue(0);

                    b.HasKey("Id");

                    // This index is non-unique, so a base_name can have many rounds with the same
                    // outcome. It serves lookups by pool session, by session and base_name, or by
                    // all three.
                    b.HasIndex("PoolSessionId", "BaseName", "Outcome");

                    b.ToTable("pool_rounds", null, t =>
                        {
                            // outcome must be 'no_match', 'transfer_failed' or 'downloaded'.
                            t.HasCheckConstraint("CK_pool_rounds_outcome", "outcome IN ('no_match','transfer_failed','downloaded')");
                        });
                });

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

                    // seeded_at and seeded_from are both optional, and nothing in the model
                    // requires them to be set together.
                    b.Property<DateTimeOffset?>("SeededAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("seeded_at");

                    b.Property<string>("SeededFrom")
                        .HasColumnType("TEXT")
                        .HasColumnName("seeded_from");

                    b.HasKey("Id");

                    // A second pool session with the same folder_key is rejected. folder_name is
                    // not indexed and may repeat.
                    b.HasIndex("FolderKey")
                        .IsUnique();

                    b.ToTable("pool_sessions", (string)null);
                });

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

                    // counter_from is required, while state_since may be NULL.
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

                    // There is one row per base_name within a pool session. A repeated pair fails
                    // on this index, so existing rows have to be updated rather than inserted
                    // again.
                    b.HasIndex("PoolSessionId", "BaseName")
                        .IsUnique();

                    b.ToTable("pool_transfer_states", (string)null);
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.QueueEntry", b =>
                {
                    // This key's column is named Id because no column name is given.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("AddedAtUtc")
                        .HasColumnType("TEXT")
                        .HasColumnName("added_at_utc");

                    b.Property<string>("Artist")
                        .HasColumnType("TEXT")
                        .HasColumnName("artist");

                    // claimed_by and heartbeat_utc are both nullable, so an entry can exist with
                    // neither set. Nothing in the model ties the two together.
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

                    // This index is non-unique, so two entries of one session may share a
                    // position. It also backs the cascade delete from download_sessions.
                    b.HasIndex("SessionId", "Position")
                        .HasDatabaseName("idx_queue_entries_session_position");

                    b.ToTable("queue_entries", (string)null);
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.ResolvedIndexCacheEntry", b =>
                {
                    // content_hash is a caller-supplied TEXT key.
                    // download_sessions.index_snapshot_hash references it with Restrict, so a
                    // cache row cannot be deleted while any session points at it.
                    b.Property<string>("ContentHash")
                        .HasColumnType("TEXT")
                        .HasColumnName("content_hash");

                    // positions is required TEXT with no format check. Its structure is kept by
                    // the code that writes it.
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
                    // session_name is the primary key, so a session name can appear only once in
                    // session_archive. A second archive row for the same name is rejected.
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

                    // A template saved with TargetKind null has the column left out of the INSERT
                    // and is stored as 'playlist'. The check below then accepts only 'playlist' or
                    // 'selection'.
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

                    b.ToTable("session_templates", null, t =>
                        {
                            t.HasCheckConstraint("CK_session_templates_target_kind", "target_kind IN ('playlist','selection')");
                        });
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.Track", b =>
                {
                    // This key's column is named Id. It is the parent of most other tables'
                    // track_id columns.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // This is an optional link to one row of track_sources. The Restrict rule
                    // below blocks deleting that source while this column still names it.
                    b.Property<long?>("AcceptedSourceId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("accepted_source_id");

                    b.Property<string>("Artist")
                        .HasColumnType("TEXT")
                        .HasColumnName("artist");

                    // The content hash is stored as a raw BLOB. It is not hex text, so lookups
                    // must compare byte arrays.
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

                    // A new track saved with State null gets 'candidate'. The check below admits
                    // only the eight listed states, and NOT NULL rules out an empty state.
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

                    // This index is unique only among rows with a content hash. Any number of
                    // tracks without one can coexist, but two tracks with equal bytes are
                    // rejected.
                    b.HasIndex("ContentHash")
                        .IsUnique()
                        .HasDatabaseName("ux_tracks_content_hash")
                        .HasFilter("content_hash IS NOT NULL");

                    // spotify_id works the same way: NULLs never collide, and a repeated non-null
                    // id is rejected across the whole tracks table.
                    b.HasIndex("SpotifyId")
                        .IsUnique()
                        .HasDatabaseName("ux_tracks_spotify_id")
                        .HasFilter("spotify_id IS NOT NULL");

                    b.ToTable("tracks", null, t =>
                        {
                            t.HasCheckConstraint("CK_tracks_state", "state IN ('candidate','downloading','quarantine','rejected','accepted','tagged','exporting','exported')");
                        });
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

                    // The database default, false, equals the CLR default, so a new profile is not
                    // the default unless the property is set to true.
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

                    // The key is the pair (track_id, style), so a track has at most one profile
                    // per style. Saving the same style twice fails on the primary key.
                    b.HasKey("TrackId", "Style");

                    // This index covers only rows with is_default = 1, so each track can have one
                    // default profile at most. To switch the default, clear the old row to 0
                    // before setting the new one to 1. Otherwise the second write is rejected.
                    b.HasIndex("TrackId")
                        .IsUnique()
                        .HasDatabaseName("idx_track_dj_style_profiles_default")
                        .HasFilter("is_default = 1");

                    b.ToTable("track_dj_style_profiles", null, t =>
                        {
                            // energy and strength accept NULL or 1 to 3, and rate accepts NULL or
                            // 1 to 5. For example, a rate of 0 or 6 is rejected, and NULL passes
                            // all three checks.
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

                    // The key (session_name, track_base_name) allows one row per base name within
                    // a session. A second insert for the same pair fails. No foreign key is
                    // declared, so these rows are not removed by any cascade.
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

                    // origin_id is optional, while origin_kind is always required. The check below
                    // limits origin_kind to 'provider', 'analysis' or 'manual'.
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

                    // The key (track_id, field) keeps one stored value per field per track.
                    // Writing a field again means updating the row, not inserting a new one.
                    b.HasKey("TrackId", "Field");

                    b.HasIndex("OriginId");

                    b.ToTable("track_metadata", null, t =>
                        {
                            t.HasCheckConstraint("CK_track_metadata_origin_kind", "origin_kind IN ('provider','analysis','manual')");
                        });
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSource", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // attempts and successes both default to 0. A new source left at 0 stores 0
                    // either way.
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

                    // This is an optional link to download_sessions. The Restrict rule below
                    // blocks deleting a session while a source still names it.
                    b.Property<long?>("SessionId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("session_id");

                    // A new source saved with State null gets 'candidate'. This is the same word
                    // as the track default, but it is checked against a different list:
                    // 'materialized', 'candidate', 'stale' or 'dead'.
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

                    // This index is non-unique. With track_id first, it serves per-track lookups
                    // and the cascade from tracks, as well as filtering a track's sources by
                    // state.
                    b.HasIndex("TrackId", "State")
                        .HasDatabaseName("idx_src_try");

                    // A locator can appear once per kind for a given track. The same kind and
                    // locator are allowed again under a different track.
                    b.HasIndex("TrackId", "Kind", "Locator")
                        .IsUnique()
                        .HasDatabaseName("ux_track_sources_track_kind_locator");

                    b.ToTable("track_sources", null, t =>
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

                    // kind and origin may be NULL and outcome is required. None of the three has a
                    // check constraint.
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

                    // Because source_id comes first, this index serves the cascade from
                    // track_sources and also range queries on attempted_at within one source.
                    b.HasIndex("SourceId", "AttemptedAt")
                        .HasDatabaseName("idx_source_attempts_prune");

                    b.ToTable("track_source_attempts", (string)null);
                });

            // Deleting a download session removes its edits and queue entries through the cascades
            // further down. It is refused while another session derives from it or a track source
            // names it, so those references have to be cleared or deleted first.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSession", b =>
                {
                    b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                        .WithMany()
                        .HasForeignKey("DerivedFromSessionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // This reference is required and uses Restrict. A session must name an
                    // existing cache row, and that cache row stays until no session uses it.
                    b.HasOne("EvdaVo.HydraTION.Data.ResolvedIndexCacheEntry", null)
                        .WithMany()
                        .HasForeignKey("IndexSnapshotHash")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // SetNull lets a template be deleted at any time. Sessions created from it
                    // keep running with template_id set to NULL.
                    b.HasOne("EvdaVo.HydraTION.Data.SessionTemplate", null)
                        .WithMany()
                        .HasForeignKey("TemplateId")
                        .OnDelete(DeleteBehavior.SetNull);
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSessionEdit", b =>
                {
                    // A session's edits are deleted together with it.
                    b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.ExportRecord", b =>
                {
                    // Deleting a track that still has export records is refused, whatever state
                    // they are in, including cancelled or replaced. The export rows have to be
                    // removed first.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.MetadataObservation", b =>
                {
                    // Observations cascade with their track. However, track_metadata.origin_id
                    // uses Restrict, so an observation that a metadata row still names cannot be
                    // deleted on its own.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolAlias", b =>
                {
                    // A pool entry cannot be deleted while it has aliases, so its aliases have to
                    // be removed first.
                    b.HasOne("EvdaVo.HydraTION.Data.PoolEntry", null)
                        .WithMany()
                        .HasForeignKey("PoolEntryId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolAliasPrompt", b =>
                {
                    // Prompts, entries, rounds and transfer states all use Restrict against
                    // pool_sessions. Removing a pool session means deleting those rows first, and
                    // each entry's aliases before the entry itself.
                    b.HasOne("EvdaVo.HydraTION.Data.PoolSession", null)
                        .WithMany()
                        .HasForeignKey("PoolSessionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolEntry", b =>
                {
                    b.HasOne("EvdaVo.HydraTION.Data.PoolSession", null)
                        .WithMany()
                        .HasForeignKey("PoolSessionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // Deleting a track sets the track_id of its pool entries to NULL instead of
                    // deleting them.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.SetNull);
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolRound", b =>
                {
                    b.HasOne("EvdaVo.HydraTION.Data.PoolSession", null)
                        .WithMany()
                        .HasForeignKey("PoolSessionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolTransferState", b =>
                {
                    b.HasOne("EvdaVo.HydraTION.Data.PoolSession", null)
                        .WithMany()
                        .HasForeignKey("PoolSessionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.QueueEntry", b =>
                {
                    // Queue entries are deleted together with their download session.
                    b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.Track", b =>
                {
                    // Tracks and sources point at each other. A source needs an existing track, so
                    // a track is inserted before its sources, and accepted_source_id can be set
                    // only afterwards. To delete that source on its own, clear accepted_source_id
                    // first.
                    b.HasOne("EvdaVo.HydraTION.Data.TrackSource", null)
                        .WithMany()
                        .HasForeignKey("AcceptedSourceId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackDjStyleProfile", b =>
                {
                    // Style profiles are deleted together with their track.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackMetadataField", b =>
                {
                    // An observation cannot be deleted while a metadata field names it as its
                    // origin. origin_id may be NULL, and such a field blocks nothing.
                    b.HasOne("EvdaVo.HydraTION.Data.MetadataObservation", null)
                        .WithMany()
                        .HasForeignKey("OriginId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Metadata fields are deleted together with their track.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSource", b =>
                {
                    // A download session cannot be deleted while any source still names it. NULL
                    // session_id values block nothing.
                    b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Deleting a track removes its sources. Through the cascade at
                    // TrackSourceAttempt, their attempts go too.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSourceAttempt", b =>
                {
                    // Attempts are deleted together with their source, so pruning a source also
                    // clears its attempt history.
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
