/*
 * Moves the SQLite schema one step forward or back: Up adds a nullable TEXT column xml_groups to
 * export_records, and Down drops it again. BuildTargetModel describes every entity, column, index,
 * check constraint and foreign key as they stand once Up has run. Entity Framework runs Up when
 * the database is migrated past this point and Down when it is rolled back before it. It records
 * the migration id in its history table, so each direction runs once per database. The model
 * description creates nothing by itself; only Up and Down touch the database, and they must mirror
 * each other exactly so that a round trip leaves the schema as it was.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using EvdaVo.HydraTION.Data;

#nullable disable

namespace EvdaVo.HydraTION.Data.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this migration to DownloaderDbContext, so the migrations
    /// tooling applies it only to that context's database. The Migration attribute gives the id
    /// that orders it among the others and that is written to the history table after Up succeeds.
    /// Renaming the id makes Entity Framework treat it as a new migration on databases that already
    /// ran it. It then tries to add xml_groups a second time, and that fails because the column
    /// already exists.
    /// </summary>
    [DbContext(typeof(DownloaderDbContext))]
    [Migration("20261202214308_E1bPlaylistyXmlGroups")]
    public class E1bPlaylistyXmlGroups : Migration
    {
        /// <summary>
        /// Runs once per database when migrating forward; it only adds a column, so no existing
        /// row, index or constraint changes.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable and has no default, so every row already in export_records
            // reads NULL here after the step, and nothing backfills it. Code that reads XmlGroups
            // must therefore accept null for rows exported before this step. Column name, table
            // and type must match the XmlGroups entry in the model below and the Down step.
            migrationBuilder.AddColumn<string>(
                name: "xml_groups",
                table: "export_records",
                type: "TEXT",
                nullable: true);
        }

        /// <summary>
        /// Reverses Up when rolling back past this migration; whatever was stored in xml_groups is
        /// lost and is not brought back by running Up again.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Name and table must match Up exactly; dropping any other column here would leave the
            // database out of step with the history table.
            migrationBuilder.DropColumn(
                name: "xml_groups",
                table: "export_records");
        }

        /// <summary>
        /// Describes the full model after Up: each Entity block lists the properties with their
        /// column names and SQLite types, the keys, indexes and check constraints. A second set of
        /// Entity blocks near the end adds the foreign keys. It must describe the same xml_groups
        /// column that Up creates, otherwise the recorded model and the real table disagree.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records the Entity Framework version string the model was built with; it is metadata
            // only and does not change any table.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.12");

            // Rows in session_archive_removals, keyed by a text id, each recording one file
            // removed from a session with its size, times, the method used and an optional path it
            // was moved to.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.ArchiveRemoval", b =>
            {
                // A string key with no ValueGeneratedOnAdd, so the database never fills it: the
                // caller must set a unique id before inserting, and a duplicate id fails on the
                // primary key.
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

                // DateTimeOffset values are stored as TEXT in SQLite, here and in every other
                // timestamp column of this model.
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

                // Size is a 64-bit INTEGER, so file sizes past the 32-bit range of about 2 GB
                // still fit.
                b.Property<long>("Size")
                    .HasColumnType("INTEGER")
                    .HasColumnName("size");

                b.Property<string>("TrackBaseName")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("track_base_name");

                // Nullable, unlike the other text columns here, so a removal row can exist without
                // any trashed path.
                b.Property<string>("TrashedPath")
                    .HasColumnType("TEXT")
                    .HasColumnName("trashed_path");

                b.HasKey("Id");

                // Non-unique index so all removals of one session can be found by session_name;
                // many rows may share a session.
                b.HasIndex("SessionName");

                b.ToTable("session_archive_removals", t =>
                    {
                        // SQLite rejects any insert or update whose method is not one of the three
                        // listed words, so a new removal method needs a schema step that widens
                        // this list first.
                        t.HasCheckConstraint("CK_session_archive_removals_method", "method IN ('trash','permanent','unknown')");
                    });
            });

            // Rows in download_sessions. Each references a resolved index snapshot by hash, may
            // point back to the session it was derived from, and may name the template it came
            // from.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSession", b =>
            {
                // No column name is set, so this column keeps the property name Id, unlike the
                // snake_case names around it; ValueGeneratedOnAdd on an INTEGER key lets SQLite
                // assign the next id on insert.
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

                // Nullable self-reference to another download_sessions row; the Restrict rule
                // further down keeps a source session from being deleted while a derived one
                // points at it.
                b.Property<long?>("DerivedFromSessionId")
                    .HasColumnType("INTEGER")
                    .HasColumnName("derived_from_session_id");

                b.Property<string>("FiltersSnapshot")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("filters_snapshot");

                // Required and indexed, and further down a required foreign key to
                // resolved_index_cache.content_hash, so a session cannot be saved before its cache
                // entry exists.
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

                // Nullable link to session_templates; deleting the template sets it to NULL
                // instead of removing the session.
                b.Property<long?>("TemplateId")
                    .HasColumnType("INTEGER")
                    .HasColumnName("template_id");

                b.HasKey("Id");

                b.HasIndex("DerivedFromSessionId");

                b.HasIndex("IndexSnapshotHash");

                b.HasIndex("TemplateId");

                // The null second argument is the schema, which SQLite has none of; tables
                // declared this way carry no check constraints.
                b.ToTable("download_sessions", (string)null);
            });

            // Rows in download_session_edits, one per recorded change to a session's target or
            // filters, holding the diff text and when the edit was made.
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

                // Required foreign key to download_sessions; the Cascade rule below deletes a
                // session's edits along with it.
                b.Property<long>("SessionId")
                    .HasColumnType("INTEGER")
                    .HasColumnName("session_id");

                b.HasKey("Id");

                b.HasIndex("SessionId");

                b.ToTable("download_session_edits", t =>
                    {
                        // Only the words target and filters are accepted, matching the two
                        // editable session columns current_target and current_filters.
                        t.HasCheckConstraint("CK_download_session_edits_field", "field IN ('target','filters')");
                    });
            });

            // Rows in export_records, keyed by a text ExportId the caller supplies. Each ties a
            // track to a target and location with hashes, sizes, a state and the xml_* columns.
            // Two partial unique indexes limit how many active rows may share a place or content.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.ExportRecord", b =>
            {
                b.Property<string>("ExportId")
                    .HasColumnType("TEXT")
                    .HasColumnName("export_id");

                // Has a database default of 0 and is part of both unique indexes. A value equal to
                // the CLR default 0 is left out of the insert, and the database supplies the same
                // 0.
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

                // Required, with the database default [] applied when the value is left unset on
                // insert, so older or minimal inserts still satisfy NOT NULL.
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

                // Required and used by both unique indexes; Location keeps the original text, and
                // uniqueness is judged only on this column.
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

                // SourceHash, StyleKey and TargetHash are required but carry a database default,
                // so an insert that leaves them unset still passes the NOT NULL rule; TargetHash
                // also takes part in the content index.
                b.Property<string>("SourceHash")
                    .IsRequired()
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT")
                    .HasColumnName("source_hash")
                    .HasDefaultValue("");

                // Required, and limited by the check constraint at the end of this block; whether
                // a row counts as active for the unique indexes depends on this value alone.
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

                // Nullable, like TargetSize next to it, so a row can be saved before anything is
                // known about the target file.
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

                // The xml_* columns are all nullable, and XmlRating is an INTEGER; rows never
                // given these values keep NULL.
                b.Property<string>("XmlColour")
                    .HasColumnType("TEXT")
                    .HasColumnName("xml_colour");

                b.Property<string>("XmlComments")
                    .HasColumnType("TEXT")
                    .HasColumnName("xml_comments");

                // The column that Up adds; it appears here so the recorded model matches the table
                // after the step.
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

                // Partial unique index: among rows whose state is one of the five active states,
                // only one may hold a given target, location_norm and alias_style_id. For example,
                // a planned row and a replaced row at the same place may coexist, but a second
                // planned or copied row there is rejected. Once the first moves to cancelled,
                // failed or replaced, a new active row is accepted.
                b.HasIndex("Target", "LocationNorm", "AliasStyleId")
                    .IsUnique()
                    .HasDatabaseName("ux_export_records_place_active")
                    .HasFilter("state IN ('planned','copied','tagged','ready_for_import','needs_decision')");

                // Non-unique lookup index for finding a track's export rows for one target by
                // state; it enforces nothing.
                b.HasIndex("TrackId", "Target", "State")
                    .HasDatabaseName("idx_export_records_track_state");

                // Second partial unique index over track, target, location_norm, alias_style_id
                // and target_hash, using the same five active states as the filter above. Rows in
                // cancelled, failed or replaced are outside both filters, so any number of them
                // may repeat a combination.
                b.HasIndex("TrackId", "Target", "LocationNorm", "AliasStyleId", "TargetHash")
                    .IsUnique()
                    .HasDatabaseName("ux_export_records_content_active")
                    .HasFilter("state IN ('planned','copied','tagged','ready_for_import','needs_decision')");

                b.ToTable("export_records", t =>
                    {
                        // The full list of allowed states; the three not named in the index
                        // filters (cancelled, failed, replaced) are the ones that free a place for
                        // a new active row. A new state needs a schema step here and a decision
                        // whether it joins the filters.
                        t.HasCheckConstraint("CK_export_records_state", "state IN ('planned','copied','tagged','ready_for_import','needs_decision','cancelled','failed','replaced')");
                    });
            });

            // Rows in file_operations, keyed by a caller-supplied text id, each logging one file
            // action for a track base name in a session with start and finish times and a state.
            // This model declares no foreign key for this table, so session_name is not checked
            // against any other table.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.FileOperation", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("TEXT")
                    .HasColumnName("id");

                // Nullable, so operations with no second path can be stored; Path itself is
                // required.
                b.Property<string>("DestinationPath")
                    .HasColumnType("TEXT")
                    .HasColumnName("destination_path");

                // Nullable while the operation is still running or was never finished; StartedAt
                // is always required.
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

                // Non-unique index for looking up operations by session, track base name and state
                // together; several rows may share all three.
                b.HasIndex("SessionName", "TrackBaseName", "State")
                    .HasDatabaseName("idx_file_operations_track_state");

                b.ToTable("file_operations", t =>
                    {
                        // Only the six listed states are accepted; any other value fails the
                        // insert or update at the database.
                        t.HasCheckConstraint("CK_file_operations_state", "state IN ('planned','done','skipped_locked','failed','interrupted','missing')");
                    });
            });

            // Rows in metadata_observations, each a payload from one provider about one track,
            // with an optional confidence and provider reference.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.MetadataObservation", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                // Nullable REAL, so an observation may carry no confidence at all; nothing in the
                // schema limits its range.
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

                // Index on track_id, the column the Cascade rule below uses to delete a track's
                // observations with it.
                b.HasIndex("TrackId");

                b.ToTable("metadata_observations", (string)null);
            });

            // Rows in pool_aliases, each an alternative query, format or quality for one pool
            // entry, kept in numbered slots.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolAlias", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasColumnName("id");

                b.Property<DateTimeOffset>("AddedAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("added_at");

                // Database default true; Enabled is the column's value whenever the insert leaves
                // it unset.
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

                // Nullable, so an alias with no failed transfer stays NULL here.
                b.Property<DateTimeOffset?>("TransferFailedAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("transfer_failed_at");

                b.HasKey("Id");

                // Unique on entry and position, and the check constraint below allows only
                // positions 1 to 3. Together they cap each pool entry at three aliases: inserting
                // a fourth needs a position that is either taken or out of range, and both fail.
                // For example, entry 9 may hold positions 1, 2 and 3 once each.
                b.HasIndex("PoolEntryId", "Position")
                    .IsUnique();

                b.ToTable("pool_aliases", t =>
                    {
                        t.HasCheckConstraint("CK_pool_aliases_position", "position BETWEEN 1 AND 3");
                    });
            });

            // Rows in pool_alias_prompts, one per base name within a pool session, holding a
            // prompt state and the time it has held since.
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

                // Unique on pool session and base name, so a base name has at most one prompt row
                // per pool session; changing state means updating that row, not adding another.
                b.HasIndex("PoolSessionId", "BaseName")
                    .IsUnique();

                b.ToTable("pool_alias_prompts", t =>
                    {
                        // Only waiting, deferred and muted are accepted.
                        t.HasCheckConstraint("CK_pool_alias_prompts_state", "state IN ('waiting','deferred','muted')");
                    });
            });

            // Rows in pool_entries: the tracks listed in a pool session with title, artist,
            // duration, source and an optional link to a tracks row. Boolean flags record which
            // fields were edited.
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

                // The bool columns here and below are stored as INTEGER 0 or 1 in SQLite.
                b.Property<bool>("ArtistEdited")
                    .HasColumnType("INTEGER")
                    .HasColumnName("artist_edited");

                // Database default 1, so an insert that leaves it unset starts at version 1, not
                // 0.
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

                // Database default false; the column reads 0 unless set.
                b.Property<bool>("RepairOpen")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasColumnName("repair_open")
                    .HasDefaultValue(false);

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

                // Nullable link to tracks; the SetNull rule below clears it when the track is
                // deleted, so the entry survives without a track.
                b.Property<long?>("TrackId")
                    .HasColumnType("INTEGER")
                    .HasColumnName("track_id");

                b.HasKey("Id");

                b.HasIndex("TrackId");

                // Non-unique: the database does not stop two entries of one pool session from
                // sharing a position.
                b.HasIndex("PoolSessionId", "Position");

                // Partial unique index: within one pool session, each non-null spotify_id appears
                // once, while any number of rows with a NULL id, such as manual or csv entries,
                // may coexist.
                b.HasIndex("PoolSessionId", "SpotifyId")
                    .IsUnique()
                    .HasFilter("spotify_id IS NOT NULL");

                b.ToTable("pool_entries", t =>
                    {
                        // Source must be one of spotify, manual or csv.
                        t.HasCheckConstraint("CK_pool_entries_source", "source IN ('spotify','manual','csv')");
                    });
            });

            // Rows in pool_rounds, each one attempt for a base name in a pool session, with its
            // origin, outcome and failed transfer count.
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

                // Database default 0 applies when the insert leaves the value unset.
                b.Property<int>("TransfersFailed")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasColumnName("transfers_failed")
                    .HasDefaultValue(0);

                b.HasKey("Id");

                // Non-unique index on pool session, base name and outcome, so rounds of one base
                // name can be counted per outcome; many rows per combination are allowed.
                b.HasIndex("PoolSessionId", "BaseName", "Outcome");

                b.ToTable("pool_rounds", t =>
                    {
                        // Outcome must be no_match, transfer_failed or downloaded.
                        t.HasCheckConstraint("CK_pool_rounds_outcome", "outcome IN ('no_match','transfer_failed','downloaded')");
                    });
            });

            // Rows in pool_sessions, one per folder key; pool entries, prompts, rounds and
            // transfer states all point here with Restrict rules.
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

                // Unique, so a second pool session with the same folder_key is rejected;
                // FolderName has no such rule.
                b.HasIndex("FolderKey")
                    .IsUnique();

                b.ToTable("pool_sessions", (string)null);
            });

            // Rows in pool_transfer_states, one per base name per pool session, with counter and
            // state timestamps.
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

                // Unique on pool session and base name, so updates must target the existing row
                // instead of inserting a second one.
                b.HasIndex("PoolSessionId", "BaseName")
                    .IsUnique();

                b.ToTable("pool_transfer_states", (string)null);
            });

            // Rows in queue_entries: the tracks queued for a download session, in position order,
            // with their source playlist and optional claim and heartbeat values.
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

                // ClaimedBy and HeartbeatUtc are both nullable, so an unclaimed entry stores NULL
                // in both.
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

                // Non-unique index for reading a session's queue by position; positions are not
                // forced to be distinct.
                b.HasIndex("SessionId", "Position")
                    .HasDatabaseName("idx_queue_entries_session_position");

                b.ToTable("queue_entries", (string)null);
            });

            // Rows in resolved_index_cache keyed by a content hash string, holding the resolved
            // positions text; download sessions reference this key through index_snapshot_hash.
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

                // The text content hash is the primary key and is never generated, so the caller
                // supplies it and a repeated hash fails as a duplicate.
                b.HasKey("ContentHash");

                b.ToTable("resolved_index_cache", (string)null);
            });

            // Rows in session_archive, one per session name, recording the archive directory and
            // time.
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

                // Keyed by session_name, so each session can be archived once; archiving it again
                // needs an update, not an insert.
                b.HasKey("SessionName");

                b.ToTable("session_archive", (string)null);
            });

            // Rows in session_templates holding a name, a target, filters and a target kind;
            // download sessions may point to a template.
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

                // Database default playlist when the insert leaves it unset, and the check below
                // allows only playlist or selection.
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

            // Rows in tracks: one per known track, with title, artist, duration, a content hash, a
            // state and an optional pointer to the accepted source. Most other tables hang off
            // this key.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.Track", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                // Nullable pointer to a track_sources row; the Restrict rule below keeps that
                // source from being deleted while a track names it as accepted.
                b.Property<long?>("AcceptedSourceId")
                    .HasColumnType("INTEGER")
                    .HasColumnName("accepted_source_id");

                b.Property<string>("Artist")
                    .HasColumnType("TEXT")
                    .HasColumnName("artist");

                // Stored as a BLOB, unlike the text hashes in other tables, and nullable until a
                // hash is known.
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

                // New tracks start as candidate through the database default, and the check below
                // lists the eight allowed states.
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

                // Partial unique index: two tracks may not share a content hash, but any number of
                // rows without one may exist.
                b.HasIndex("ContentHash")
                    .IsUnique()
                    .HasDatabaseName("ux_tracks_content_hash")
                    .HasFilter("content_hash IS NOT NULL");

                // Same pattern for spotify_id: unique when present, unrestricted when NULL.
                b.HasIndex("SpotifyId")
                    .IsUnique()
                    .HasDatabaseName("ux_tracks_spotify_id")
                    .HasFilter("spotify_id IS NOT NULL");

                b.ToTable("tracks", t =>
                    {
                        t.HasCheckConstraint("CK_tracks_state", "state IN ('candidate','downloading','quarantine','rejected','accepted','tagged','exporting','exported')");
                    });
            });

            // Rows in track_dj_style_profiles: per-track style settings with optional energy,
            // rate, strength and set time, one row per track and style.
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

                // Composite key on track and style, so each style appears once per track.
                b.HasKey("TrackId", "Style");

                // Partial unique index on track_id over rows with is_default = 1, allowing only
                // one default style per track. For example, track 7 may have styles A (default)
                // and B (not default), but marking B default while A still is fails; clear A
                // first.
                b.HasIndex("TrackId")
                    .IsUnique()
                    .HasDatabaseName("idx_track_dj_style_profiles_default")
                    .HasFilter("is_default = 1");

                b.ToTable("track_dj_style_profiles", t =>
                    {
                        // Energy and strength may be NULL or 1 to 3 and rate NULL or 1 to 5; a 0
                        // is rejected, so an unset value must be stored as NULL.
                        t.HasCheckConstraint("CK_track_dj_style_profiles_energy", "energy IS NULL OR energy BETWEEN 1 AND 3");

                        t.HasCheckConstraint("CK_track_dj_style_profiles_rate", "rate IS NULL OR rate BETWEEN 1 AND 5");

                        t.HasCheckConstraint("CK_track_dj_style_profiles_strength", "strength IS NULL OR strength BETWEEN 1 AND 3");
                    });
            });

            // Rows in track_locks: one row per locked track base name in a session, with the lock
            // time.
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

                // Composite key on session and base name, so a second lock on the same pair fails
                // as a duplicate instead of adding a row.
                b.HasKey("SessionName", "TrackBaseName");

                b.ToTable("track_locks", (string)null);
            });

            // Rows in track_metadata: one approved value per field per track, with where it came
            // from and when it was approved and written.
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

                // Nullable link to metadata_observations; the Restrict rule below blocks deleting
                // an observation a field still names as its origin.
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

                // Composite key on track and field, so a track holds one value per field and a new
                // value replaces the row.
                b.HasKey("TrackId", "Field");

                b.HasIndex("OriginId");

                b.ToTable("track_metadata", t =>
                    {
                        // Origin kind must be provider, analysis or manual.
                        t.HasCheckConstraint("CK_track_metadata_origin_kind", "origin_kind IN ('provider','analysis','manual')");
                    });
            });

            // Rows in track_sources: each a place a track can be fetched from, identified by kind
            // and locator, with attempt and success counters, timestamps and a state.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSource", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                // Attempts and Successes default to 0 in the database, so a new source starts with
                // both counters at zero.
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

                // New sources start as candidate by default; the check below allows materialized,
                // candidate, stale and dead.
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

                // Non-unique index on track and state, for finding a track's sources in a given
                // state.
                b.HasIndex("TrackId", "State")
                    .HasDatabaseName("idx_src_try");

                // Unique on track, kind and locator, so the same locator of the same kind is
                // recorded once per track; re-finding it must update the row.
                b.HasIndex("TrackId", "Kind", "Locator")
                    .IsUnique()
                    .HasDatabaseName("ux_track_sources_track_kind_locator");

                b.ToTable("track_sources", t =>
                    {
                        t.HasCheckConstraint("CK_track_sources_state", "state IN ('materialized','candidate','stale','dead')");
                    });
            });

            // Rows in track_source_attempts: one per attempt on a source, with its time, kind,
            // origin and required outcome.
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

                // Non-unique index on source and attempt time, so one source's attempts can be
                // read or removed in time order.
                b.HasIndex("SourceId", "AttemptedAt")
                    .HasDatabaseName("idx_source_attempts_prune");

                b.ToTable("track_source_attempts", (string)null);
            });

            // The blocks from here add foreign keys to entities already declared above; none has a
            // navigation property, so the relation exists only through the key columns.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSession", b =>
            {
                // Self-reference on derived_from_session_id with Restrict: deleting a session
                // fails while another session was derived from it.
                b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                    .WithMany()
                    .HasForeignKey("DerivedFromSessionId")
                    .OnDelete(DeleteBehavior.Restrict);

                // Required link from index_snapshot_hash to resolved_index_cache with Restrict: a
                // cache entry cannot be deleted while any session refers to it.
                b.HasOne("EvdaVo.HydraTION.Data.ResolvedIndexCacheEntry", null)
                    .WithMany()
                    .HasForeignKey("IndexSnapshotHash")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Optional link to session_templates with SetNull: deleting a template keeps its
                // sessions and sets their template_id to NULL.
                b.HasOne("EvdaVo.HydraTION.Data.SessionTemplate", null)
                    .WithMany()
                    .HasForeignKey("TemplateId")
                    .OnDelete(DeleteBehavior.SetNull);
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSessionEdit", b =>
            {
                // Cascade: deleting a download session deletes all its edit rows too.
                b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                    .WithMany()
                    .HasForeignKey("SessionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.ExportRecord", b =>
            {
                // Required link to tracks with Restrict: a track cannot be deleted while
                // export_records still refer to it, whatever their state.
                b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                    .WithMany()
                    .HasForeignKey("TrackId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.MetadataObservation", b =>
            {
                // Cascade: deleting a track deletes its metadata observations.
                b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                    .WithMany()
                    .HasForeignKey("TrackId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolAlias", b =>
            {
                // Restrict: a pool entry cannot be deleted while aliases point to it, so its
                // aliases must be removed first.
                b.HasOne("EvdaVo.HydraTION.Data.PoolEntry", null)
                    .WithMany()
                    .HasForeignKey("PoolEntryId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolAliasPrompt", b =>
            {
                // Restrict: a pool session cannot be deleted while prompts point to it.
                b.HasOne("EvdaVo.HydraTION.Data.PoolSession", null)
                    .WithMany()
                    .HasForeignKey("PoolSessionId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolEntry", b =>
            {
                // Restrict: a pool session cannot be deleted while entries point to it.
                b.HasOne("EvdaVo.HydraTION.Data.PoolSession", null)
                    .WithMany()
                    .HasForeignKey("PoolSessionId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Optional link to tracks with SetNull: deleting a track clears track_id on its
                // pool entries and leaves the entries in place.
                b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                    .WithMany()
                    .HasForeignKey("TrackId")
                    .OnDelete(DeleteBehavior.SetNull);
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolRound", b =>
            {
                // Restrict: a pool session with rounds cannot be deleted.
                b.HasOne("EvdaVo.HydraTION.Data.PoolSession", null)
                    .WithMany()
                    .HasForeignKey("PoolSessionId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolTransferState", b =>
            {
                // Restrict: a pool session with transfer states cannot be deleted.
                b.HasOne("EvdaVo.HydraTION.Data.PoolSession", null)
                    .WithMany()
                    .HasForeignKey("PoolSessionId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.QueueEntry", b =>
            {
                // Cascade: deleting a download session deletes its queue entries.
                b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                    .WithMany()
                    .HasForeignKey("SessionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.Track", b =>
            {
                // Optional link from accepted_source_id to track_sources with Restrict: the
                // accepted source of a track cannot be deleted while the track points to it.
                b.HasOne("EvdaVo.HydraTION.Data.TrackSource", null)
                    .WithMany()
                    .HasForeignKey("AcceptedSourceId")
                    .OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackDjStyleProfile", b =>
            {
                // Cascade: deleting a track deletes its style profiles.
                b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                    .WithMany()
                    .HasForeignKey("TrackId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackMetadataField", b =>
            {
                // Optional link from origin_id to metadata_observations with Restrict.
                b.HasOne("EvdaVo.HydraTION.Data.MetadataObservation", null)
                    .WithMany()
                    .HasForeignKey("OriginId")
                    .OnDelete(DeleteBehavior.Restrict);

                // Cascade: deleting a track deletes its approved metadata fields.
                b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                    .WithMany()
                    .HasForeignKey("TrackId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSource", b =>
            {
                // Optional link to download_sessions with Restrict: a session cannot be deleted
                // while sources still name it.
                b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                    .WithMany()
                    .HasForeignKey("SessionId")
                    .OnDelete(DeleteBehavior.Restrict);

                // Cascade: deleting a track deletes its sources.
                b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                    .WithMany()
                    .HasForeignKey("TrackId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSourceAttempt", b =>
            {
                // Cascade: deleting a source deletes its recorded attempts.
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
