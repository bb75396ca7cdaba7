/*
 * Moves the SQLite database forward by adding two tables, a journal of file operations and a table
 * of per-session track locks, and removes them again when rolled back. Up creates file_operations
 * with a check on its state text and a three-column lookup index, then track_locks keyed by
 * session name and track base name. Down drops both tables, which also drops their keys and the
 * index. BuildTargetModel runs no SQL; it describes every entity, column, index, check and
 * relationship as the model stands once Up has run, including the many tables this step leaves
 * unchanged.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EvdaVo.HydraTION.Data.Migrations
{
    /// <summary>
    /// The attributes bind the class to DownloaderDbContext and give it its migration id; once Up
    /// succeeds, that id is written to the migrations history table, so the step is not applied a
    /// second time.
    /// </summary>
    [DbContext(typeof(DownloaderDbContext))]
    [Migration("20261018014032_UsuwanieBlokadaIDziennik")]
    public class UsuwanieBlokadaIDziennik : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The id column is TEXT with no generated value, so every row needs a key supplied by
            // the code that inserts it, and reusing an id breaks the primary key. finished_at is
            // the only nullable timestamp, which lets a row exist with a start time before any end
            // time is known; kind is free text that no check limits.
            migrationBuilder.CreateTable(
                name: "file_operations",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", nullable: false),
                    started_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    finished_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    kind = table.Column<string>(type: "TEXT", nullable: false),
                    session_name = table.Column<string>(type: "TEXT", nullable: false),
                    track_base_name = table.Column<string>(type: "TEXT", nullable: false),
                    path = table.Column<string>(type: "TEXT", nullable: false),
                    destination_path = table.Column<string>(type: "TEXT", nullable: true),
                    state = table.Column<string>(type: "TEXT", nullable: false),
                    note = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // A text primary key gets its own unique index in SQLite, so each lookup by id
                    // is a single seek.
                    table.PrimaryKey("PK_file_operations", x => x.id);
                    // SQLite enforces this check on every insert and update, and it compares with
                    // its default case-sensitive collation: a state of 'done' or 'skipped_locked'
                    // is accepted, while 'Done' or 'pending' makes the statement fail. Adding a
                    // new state means writing a later step that replaces this constraint, both
                    // here and in the model.
                    table.CheckConstraint("CK_file_operations_state", "state IN ('planned','done','skipped_locked','failed','interrupted','missing')");
                });

            // The table has no surrogate id; a row exists only as the pair of names plus the time
            // it was written. It has no foreign key, so its names are not checked against any
            // other table.
            migrationBuilder.CreateTable(
                name: "track_locks",
                columns: table => new
                {
                    session_name = table.Column<string>(type: "TEXT", nullable: false),
                    track_base_name = table.Column<string>(type: "TEXT", nullable: false),
                    locked_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows at most one row per session name and track base
                    // name: inserting ('s1', 'track') twice fails on the second insert, while
                    // ('s2', 'track') is accepted. The key leads with session_name, so listing
                    // every lock in one session can seek the key index, but a search by
                    // track_base_name alone cannot.
                    table.PrimaryKey("PK_track_locks", x => new { x.session_name, x.track_base_name });
                });

            // This index is built after its table exists, and it is not unique, so the journal can
            // hold several rows with the same session, track and state, such as two 'failed' rows
            // for one track. A query on session_name = 'a' AND track_base_name = 'b' AND state =
            // 'planned' seeks it fully, and a query that gives only the first one or two columns
            // can still use it.
            migrationBuilder.CreateIndex(
                name: "idx_file_operations_track_state",
                table: "file_operations",
                columns: new[] { "session_name", "track_base_name", "state" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes every journal row with it, so rolling back loses that
            // history; SQLite removes the table's index at the same time.
            migrationBuilder.DropTable(
                name: "file_operations");

            // No foreign key links the two tables, so the order of these drops has no effect on
            // whether they succeed; every existing lock is lost.
            migrationBuilder.DropTable(
                name: "track_locks");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // This annotation only labels the model; it creates and checks nothing in the
            // database.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            // Sessions get a long id that SQLite assigns on insert. bot_version, filters_snapshot
            // and index_snapshot_hash are required, while current_filters, current_target,
            // session_directory and both link columns may stay null.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSession", b =>
                {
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

                    // The nullable link points back into this same table; its delete rule is set
                    // further down under Restrict, so an earlier session cannot be deleted while a
                    // later one still names it.
                    b.Property<long?>("DerivedFromSessionId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("derived_from_session_id");

                    b.Property<string>("FiltersSnapshot")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("filters_snapshot");

                    // index_snapshot_hash is required and is also a foreign key to
                    // resolved_index_cache.content_hash. Because of this, a session row can only
                    // be inserted after the cache row with that exact hash text exists.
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

                    // Each link column gets its own index. When a parent row is deleted, SQLite
                    // can then find the child rows the delete rule applies to without scanning the
                    // whole table, and joins on these columns can seek as well.
                    b.HasIndex("DerivedFromSessionId");

                    b.HasIndex("IndexSnapshotHash");

                    b.HasIndex("TemplateId");

                    // The null second argument means no schema name, which matches SQLite having a
                    // single namespace per database file.
                    b.ToTable("download_sessions", (string)null);
                });

            // Each edit row belongs to one session through session_id. It records which field
            // changed, a required diff text and the time of the edit.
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

                    b.ToTable("download_session_edits", null, t =>
                        {
                            // Only the two values 'target' and 'filters' pass: an edit with field
                            // 'target' is stored, while 'name' or 'Target' is rejected by SQLite.
                            t.HasCheckConstraint("CK_download_session_edits_field", "field IN ('target','filters')");
                        });
                });

            // The model matches the columns and constraint that Up creates. Id is not marked as
            // generated on add, so Entity Framework sends whatever key the caller put on the
            // entity rather than waiting for the database to assign one.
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

                    // Giving the index its database name keeps the model in step with the name Up
                    // used. Later model changes can then find the index under that name to alter
                    // or drop it.
                    b.HasIndex("SessionName", "TrackBaseName", "State")
                        .HasDatabaseName("idx_file_operations_track_state");

                    b.ToTable("file_operations", null, t =>
                        {
                            t.HasCheckConstraint("CK_file_operations_state", "state IN ('planned','done','skipped_locked','failed','interrupted','missing')");
                        });
                });

            // Observations hang off a track through track_id. Each row needs a provider and a
            // payload text; confidence is a nullable REAL and provider_ref is optional. The index
            // on TrackId serves both per-track reads and the cascade when a track is deleted.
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

            // Queue rows belong to a session and carry their own copy of title, artist, duration
            // and playlist fields. claimed_by and heartbeat_utc stay null until something sets
            // them.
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

                    // The index is not unique, so two entries in one session can hold the same
                    // position. A read such as WHERE session_id = 3 ORDER BY position can walk the
                    // index in order and skip a separate sort.
                    b.HasIndex("SessionId", "Position")
                        .HasDatabaseName("idx_queue_entries_session_position");

                    b.ToTable("queue_entries", (string)null);
                });

            // The key is a caller-supplied text hash, and positions is a required text column.
            // Sessions refer to these rows by hash, and a Restrict rule further down keeps a row
            // in place while any session still points at it.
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

            // A template needs a name, a target and filters. created_at and updated_at are
            // separate columns, and nothing in the schema keeps them in any order.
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

                    // Because the property is generated on add with a database default, Entity
                    // Framework leaves the column out of an INSERT when the value is unset. For
                    // example, a template saved with TargetKind null is stored with target_kind
                    // 'playlist'.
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
                            // Together with the default, this check limits target_kind to
                            // 'playlist' or 'selection'; a value such as 'album' or 'Playlist'
                            // fails.
                            t.HasCheckConstraint("CK_session_templates_target_kind", "target_kind IN ('playlist','selection')");
                        });
                });

            // A track has a required title, an optional artist and duration, an optional
            // spotify_id text and an optional BLOB content hash. accepted_source_id can point to
            // one of the track's source rows, and exported_at and manager_track_id stay null until
            // they are set.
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

                    // A track inserted with State unset is stored as 'candidate', because the
                    // column is left out of the INSERT and the default applies.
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

                    // The filter keeps rows with no hash out of the index, so any number of tracks
                    // can have content_hash NULL. Two tracks whose hashes hold identical bytes
                    // still fail on the second write.
                    b.HasIndex("ContentHash")
                        .IsUnique()
                        .HasDatabaseName("ux_tracks_content_hash")
                        .HasFilter("content_hash IS NOT NULL");

                    // Same pattern for spotify_id: many tracks may lack the id, but a given
                    // non-null id can appear on only one track.
                    b.HasIndex("SpotifyId")
                        .IsUnique()
                        .HasDatabaseName("ux_tracks_spotify_id")
                        .HasFilter("spotify_id IS NOT NULL");

                    b.ToTable("tracks", null, t =>
                        {
                            // The check admits exactly eight states; a write of 'downloaded' or
                            // 'Accepted' is refused by SQLite. This list differs from the state
                            // list for track_sources, so the two columns do not share values.
                            t.HasCheckConstraint("CK_tracks_state", "state IN ('candidate','downloading','quarantine','rejected','accepted','tagged','exporting','exported')");
                        });
                });

            // One row exists per track and style, keyed by both columns, so a track can carry
            // several style profiles but only one row for each style name.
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

                    // is_default is stored as INTEGER 0 or 1. Left at false, the column is omitted
                    // from the INSERT and the database default of false applies.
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

                    b.HasKey("TrackId", "Style");

                    // This filtered unique index covers only rows with is_default = 1, so each
                    // track can have at most one default profile. For example, track 7 may hold
                    // 'house' as its default and 'techno' with is_default 0, but setting 'techno'
                    // to 1 as well fails until 'house' is cleared.
                    b.HasIndex("TrackId")
                        .IsUnique()
                        .HasDatabaseName("idx_track_dj_style_profiles_default")
                        .HasFilter("is_default = 1");

                    b.ToTable("track_dj_style_profiles", null, t =>
                        {
                            // energy and strength accept 1 to 3 and rate accepts 1 to 5, with NULL
                            // allowed in every case. An energy of 0 or 4, or a rate of 6, is
                            // rejected on write.
                            t.HasCheckConstraint("CK_track_dj_style_profiles_energy", "energy IS NULL OR energy BETWEEN 1 AND 3");

                            t.HasCheckConstraint("CK_track_dj_style_profiles_rate", "rate IS NULL OR rate BETWEEN 1 AND 5");

                            t.HasCheckConstraint("CK_track_dj_style_profiles_strength", "strength IS NULL OR strength BETWEEN 1 AND 3");
                        });
                });

            // The model declares no relationship for locks. Rows name a session and a track only
            // by text, while download_sessions and tracks are keyed by integer ids, so the schema
            // neither checks these names nor removes locks when those rows are deleted.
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

                    b.HasKey("SessionName", "TrackBaseName");

                    b.ToTable("track_locks", (string)null);
                });

            // One approved value is kept per track and field name, because the key is (TrackId,
            // Field). origin_kind says where the value came from, and origin_id can point to the
            // observation it was taken from. written_at stays null until it is set, independently
            // of approved_at.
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

                    b.HasKey("TrackId", "Field");

                    b.HasIndex("OriginId");

                    b.ToTable("track_metadata", null, t =>
                        {
                            // Only 'provider', 'analysis' and 'manual' pass this check. Nothing in
                            // the schema ties origin_kind to whether origin_id is filled, so a
                            // 'manual' row may or may not carry an observation id.
                            t.HasCheckConstraint("CK_track_metadata_origin_kind", "origin_kind IN ('provider','analysis','manual')");
                        });
                });

            // A source belongs to one track and may also point to the session it was found in. It
            // keeps counters, timestamps, a last outcome and an optional file path next to its
            // required kind and locator.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSource", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // attempts and successes both start at 0 through their database defaults when
                    // an insert leaves them at the integer default, so any counting upward is left
                    // to the code that updates the row.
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

                    // Sources also start as 'candidate', but their check allows only
                    // 'materialized', 'candidate', 'stale' and 'dead', a different set from the
                    // track states.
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

                    // Leading with TrackId and then State lets a query such as WHERE track_id = 5
                    // AND state = 'candidate' seek straight to the matching sources of one track.
                    b.HasIndex("TrackId", "State")
                        .HasDatabaseName("idx_src_try");

                    // The unique index records each locator only once per track and kind. For
                    // example, track 5 with kind 'k' and locator 'x' cannot be added twice, while
                    // the same kind and locator under track 6 is accepted.
                    b.HasIndex("TrackId", "Kind", "Locator")
                        .IsUnique()
                        .HasDatabaseName("ux_track_sources_track_kind_locator");

                    b.ToTable("track_sources", null, t =>
                        {
                            t.HasCheckConstraint("CK_track_sources_state", "state IN ('materialized','candidate','stale','dead')");
                        });
                });

            // Each attempt row records an outcome text and a time for one source. Its rows go away
            // with their source through the cascade set further down.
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

                    // Ordering by SourceId and then AttemptedAt keeps each source's attempts
                    // together in time order, so reading or deleting the oldest attempts of one
                    // source can walk the index instead of sorting.
                    b.HasIndex("SourceId", "AttemptedAt")
                        .HasDatabaseName("idx_source_attempts_prune");

                    b.ToTable("track_source_attempts", (string)null);
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSession", b =>
                {
                    // Restrict on the self-link means that if session 2 was derived from session
                    // 1, deleting session 1 fails until session 2 is deleted or its
                    // derived_from_session_id is cleared.
                    b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                        .WithMany()
                        .HasForeignKey("DerivedFromSessionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Because this link is both required and Restrict, every session must name an
                    // existing cache entry, and that entry cannot be deleted while any session
                    // still uses its hash.
                    b.HasOne("EvdaVo.HydraTION.Data.ResolvedIndexCacheEntry", null)
                        .WithMany()
                        .HasForeignKey("IndexSnapshotHash")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // Deleting a template keeps the sessions built from it and sets their
                    // template_id to NULL.
                    b.HasOne("EvdaVo.HydraTION.Data.SessionTemplate", null)
                        .WithMany()
                        .HasForeignKey("TemplateId")
                        .OnDelete(DeleteBehavior.SetNull);
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSessionEdit", b =>
                {
                    // Deleting a session deletes its edit rows in the same statement.
                    b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.MetadataObservation", b =>
                {
                    // Deleting a track removes its observations along with it.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.QueueEntry", b =>
                {
                    // Queue entries go with their session. Deleting a session still fails while
                    // any track source points to it, because that link is Restrict.
                    b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.Track", b =>
                {
                    // Restrict on the accepted-source link means a source row cannot be deleted on
                    // its own while a track still names it as accepted; the track's
                    // accepted_source_id must be cleared or changed first.
                    b.HasOne("EvdaVo.HydraTION.Data.TrackSource", null)
                        .WithMany()
                        .HasForeignKey("AcceptedSourceId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackDjStyleProfile", b =>
                {
                    // Style profiles are removed together with their track.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackMetadataField", b =>
                {
                    // An observation that an approved metadata field names as its origin cannot be
                    // deleted until origin_id on that field is cleared.
                    b.HasOne("EvdaVo.HydraTION.Data.MetadataObservation", null)
                        .WithMany()
                        .HasForeignKey("OriginId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Approved metadata fields go with their track when it is deleted.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSource", b =>
                {
                    // A session that any source still points to cannot be deleted. Those sources
                    // have to be deleted or their session_id cleared first, even though the
                    // session's edits and queue entries would cascade.
                    b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Deleting a track cascades to its sources, and from them to their attempt
                    // rows through the next rule.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSourceAttempt", b =>
                {
                    // Attempt rows are deleted together with the source they belong to.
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
