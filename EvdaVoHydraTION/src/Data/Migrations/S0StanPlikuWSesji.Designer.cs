using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using EvdaVo.HydraTION.Data;

#nullable disable

namespace EvdaVo.HydraTION.Data.Migrations
{
    [DbContext(typeof(DownloaderDbContext))]
    [Migration("20261203045046_S0StanPlikuWSesji")]
    partial class S0StanPlikuWSesji
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            modelBuilder.Entity("EvdaVo.HydraTION.Data.ArchiveRemoval", b =>
                {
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

                    b.Property<string>("TrashedPath")
                        .HasColumnType("TEXT")
                        .HasColumnName("trashed_path");

                    b.HasKey("Id");

                    b.HasIndex("SessionName");

                    b.ToTable("session_archive_removals", null, t =>
                        {
                            t.HasCheckConstraint("CK_session_archive_removals_method", "method IN ('trash','permanent','unknown')");
                        });
                });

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

                    b.Property<long?>("DerivedFromSessionId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("derived_from_session_id");

                    b.Property<string>("FiltersSnapshot")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("filters_snapshot");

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

                    b.HasIndex("DerivedFromSessionId");

                    b.HasIndex("IndexSnapshotHash");

                    b.HasIndex("TemplateId");

                    b.ToTable("download_sessions", (string)null);
                });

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
                            t.HasCheckConstraint("CK_download_session_edits_field", "field IN ('target','filters')");
                        });
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.ExportRecord", b =>
                {
                    b.Property<string>("ExportId")
                        .HasColumnType("TEXT")
                        .HasColumnName("export_id");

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

                    b.Property<string>("SourceHash")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("source_hash")
                        .HasDefaultValue("");

                    b.Property<string>("SourceSession")
                        .HasColumnType("TEXT")
                        .HasColumnName("source_session");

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

                    b.HasIndex("Target", "LocationNorm", "AliasStyleId")
                        .IsUnique()
                        .HasDatabaseName("ux_export_records_place_active")
                        .HasFilter("state IN ('planned','copied','tagged','ready_for_import','needs_decision')");

                    b.HasIndex("TrackId", "Target", "State")
                        .HasDatabaseName("idx_export_records_track_state");

                    b.HasIndex("TrackId", "Target", "LocationNorm", "AliasStyleId", "TargetHash")
                        .IsUnique()
                        .HasDatabaseName("ux_export_records_content_active")
                        .HasFilter("state IN ('planned','copied','tagged','ready_for_import','needs_decision')");

                    b.ToTable("export_records", null, t =>
                        {
                            t.HasCheckConstraint("CK_export_records_state", "state IN ('planned','copied','tagged','ready_for_import','needs_decision','cancelled','failed','replaced')");
                        });
                });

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

                    b.HasIndex("SessionName", "TrackBaseName", "State")
                        .HasDatabaseName("idx_file_operations_track_state");

                    b.ToTable("file_operations", null, t =>
                        {
                            t.HasCheckConstraint("CK_file_operations_state", "state IN ('planned','done','skipped_locked','failed','interrupted','missing')");
                        });
                });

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

                    b.Property<DateTimeOffset?>("TransferFailedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("transfer_failed_at");

                    b.HasKey("Id");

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

                    b.HasIndex("PoolSessionId", "BaseName")
                        .IsUnique();

                    b.ToTable("pool_alias_prompts", null, t =>
                        {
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

                    b.Property<bool>("ArtistEdited")
                        .HasColumnType("INTEGER")
                        .HasColumnName("artist_edited");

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

                    b.Property<long?>("TrackId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("track_id");

                    b.HasKey("Id");

                    b.HasIndex("TrackId");

                    b.HasIndex("PoolSessionId", "Position");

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

                    b.Property<int>("TransfersFailed")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("transfers_failed")
                        .HasDefaultValue(0);

                    b.HasKey("Id");

                    b.HasIndex("PoolSessionId", "BaseName", "Outcome");

                    b.ToTable("pool_rounds", null, t =>
                        {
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

                    b.HasIndex("PoolSessionId", "BaseName")
                        .IsUnique();

                    b.ToTable("pool_transfer_states", (string)null);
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

                    b.HasIndex("SessionId", "Position")
                        .HasDatabaseName("idx_queue_entries_session_position");

                    b.ToTable("queue_entries", (string)null);
                });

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

                    b.HasKey("SessionName", "TrackBaseName", "Slot");

                    b.ToTable("session_track_state", null, t =>
                        {
                            t.HasCheckConstraint("CK_session_track_state_review_state", "review_state IN ('pending','accepted','rejected','kept_bad')");

                            t.HasCheckConstraint("CK_session_track_state_slot", "slot IN ('primary','alternative')");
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

                    b.HasIndex("ContentHash")
                        .IsUnique()
                        .HasDatabaseName("ux_tracks_content_hash")
                        .HasFilter("content_hash IS NOT NULL");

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

                    b.HasIndex("TrackId")
                        .IsUnique()
                        .HasDatabaseName("idx_track_dj_style_profiles_default")
                        .HasFilter("is_default = 1");

                    b.ToTable("track_dj_style_profiles", null, t =>
                        {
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
                            t.HasCheckConstraint("CK_track_metadata_origin_kind", "origin_kind IN ('provider','analysis','manual')");
                        });
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSource", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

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

                    b.HasIndex("TrackId", "State")
                        .HasDatabaseName("idx_src_try");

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

                    b.HasIndex("SourceId", "AttemptedAt")
                        .HasDatabaseName("idx_source_attempts_prune");

                    b.ToTable("track_source_attempts", (string)null);
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSession", b =>
                {
                    b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                        .WithMany()
                        .HasForeignKey("DerivedFromSessionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("EvdaVo.HydraTION.Data.ResolvedIndexCacheEntry", null)
                        .WithMany()
                        .HasForeignKey("IndexSnapshotHash")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("EvdaVo.HydraTION.Data.SessionTemplate", null)
                        .WithMany()
                        .HasForeignKey("TemplateId")
                        .OnDelete(DeleteBehavior.SetNull);
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSessionEdit", b =>
                {
                    b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.ExportRecord", b =>
                {
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.MetadataObservation", b =>
                {
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolAlias", b =>
                {
                    b.HasOne("EvdaVo.HydraTION.Data.PoolEntry", null)
                        .WithMany()
                        .HasForeignKey("PoolEntryId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.PoolAliasPrompt", b =>
                {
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
                    b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.Track", b =>
                {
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
                    b.HasOne("EvdaVo.HydraTION.Data.MetadataObservation", null)
                        .WithMany()
                        .HasForeignKey("OriginId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSource", b =>
                {
                    b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSourceAttempt", b =>
                {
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
