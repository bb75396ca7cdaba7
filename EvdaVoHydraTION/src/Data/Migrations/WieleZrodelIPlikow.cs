/*
 * Extends the database schema. The tracks table gains a nullable accepted_source_id that
 * references track_sources. The track_sources table gains nullable file_path, extinguished_at and
 * last_extinguished_at columns. A new track_source_attempts table stores one row per attempt with
 * its source, time and outcome. Up adds the foreign key from tracks only after its column and
 * index exist, and Down undoes the changes in reverse dependency order. BuildTargetModel states
 * the full model the database has after Up. EF Core runs migrations in the order of the Migration
 * attribute's identifier and records each one it applies, so Up runs once per database.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EvdaVo.HydraTION.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DownloaderDbContext))]
    [Migration("20260918053716_WieleZrodelIPlikow")]
    public class WieleZrodelIPlikow : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every added column is nullable, so rows already in the tables get NULL and no
            // default is needed. For example, a track that existed before this migration ends up
            // with accepted_source_id NULL until code sets it. Its foreign key is attached at the
            // end of Up.
            migrationBuilder.AddColumn<long>(
                name: "accepted_source_id",
                table: "tracks",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "extinguished_at",
                table: "track_sources",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "file_path",
                table: "track_sources",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "last_extinguished_at",
                table: "track_sources",
                type: "TEXT",
                nullable: true);

            // The Autoincrement annotation makes SQLite use AUTOINCREMENT, so an attempt id is
            // never reused, even after older attempt rows are deleted.
            migrationBuilder.CreateTable(
                name: "track_source_attempts",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    source_id = table.Column<long>(type: "INTEGER", nullable: false),
                    attempted_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    outcome = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_track_source_attempts", x => x.Id);
                    // Cascade means deleting a track_sources row deletes all of its attempt rows
                    // with it; source_id is not nullable, so every attempt must name an existing
                    // source.
                    table.ForeignKey(
                        name: "FK_track_source_attempts_track_sources_source_id",
                        column: x => x.source_id,
                        principalTable: "track_sources",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes the new column so lookups of tracks by accepted source, and the Restrict
            // check when a source is deleted, do not scan tracks.
            migrationBuilder.CreateIndex(
                name: "IX_tracks_accepted_source_id",
                table: "tracks",
                column: "accepted_source_id");

            // A composite index ordered by source and then time, matching the
            // idx_source_attempts_prune name the model declares.
            migrationBuilder.CreateIndex(
                name: "idx_source_attempts_prune",
                table: "track_source_attempts",
                columns: new[] { "source_id", "attempted_at" });

            // SQLite cannot add a foreign key through ALTER TABLE, so the EF Core SQLite provider
            // applies this step by rebuilding the tracks table with the constraint in place. Every
            // existing row holds NULL in accepted_source_id at this point, so none can violate it.
            migrationBuilder.AddForeignKey(
                name: "FK_tracks_track_sources_accepted_source_id",
                table: "tracks",
                column: "accepted_source_id",
                principalTable: "track_sources",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key goes first because it depends on accepted_source_id, which is
            // dropped further down.
            migrationBuilder.DropForeignKey(
                name: "FK_tracks_track_sources_accepted_source_id",
                table: "tracks");

            // Dropping the table discards every recorded attempt; reapplying Up later recreates it
            // empty.
            migrationBuilder.DropTable(
                name: "track_source_attempts");

            // The index is removed before the column it covers, since the column cannot be dropped
            // while indexed.
            migrationBuilder.DropIndex(
                name: "IX_tracks_accepted_source_id",
                table: "tracks");

            // All accepted-source links are lost; running Up again brings the column back as NULL
            // for every track.
            migrationBuilder.DropColumn(
                name: "accepted_source_id",
                table: "tracks");

            // Extinguish timestamps stored on sources are discarded along with this column and
            // last_extinguished_at below.
            migrationBuilder.DropColumn(
                name: "extinguished_at",
                table: "track_sources");

            // Stored file paths are discarded and are not recoverable by running Up again.
            migrationBuilder.DropColumn(
                name: "file_path",
                table: "track_sources");

            migrationBuilder.DropColumn(
                name: "last_extinguished_at",
                table: "track_sources");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Describes the model as it stands once Up has run, with the same content as
            // DownloaderDbContextModelSnapshot.BuildModel. The migration keeps its own copy so its
            // target schema stays fixed when the snapshot changes with later migrations.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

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

            modelBuilder.Entity("EvdaVo.HydraTION.Data.Track", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // This is the property behind the accepted_source_id column that Up adds;
                    // being long? is what makes the column nullable.
                    b.Property<long?>("AcceptedSourceId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("accepted_source_id");

                    b.Property<string>("Artist")
                        .HasColumnType("TEXT")
                        .HasColumnName("artist");

                    // The unique index compares the stored bytes, so two different arrays with
                    // equal contents collide, while a null hash is never indexed.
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

                    // Up does not touch state columns or check constraints, so this default and
                    // CK_tracks_state were already in the database before this migration.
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

                    b.ToTable("tracks", t =>
                        {
                            t.HasCheckConstraint("CK_tracks_state", "state IN ('candidate','downloading','quarantine','rejected','accepted','tagged','exporting','exported')");
                        });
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

                    // Up adds nothing to track_metadata; its composite key and origin_kind check
                    // are listed only so the target model is complete.
                    b.HasKey("TrackId", "Field");

                    b.HasIndex("OriginId");

                    b.ToTable("track_metadata", t =>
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

                    // ExtinguishedAt and LastExtinguishedAt are both added by Up as nullable
                    // timestamps. The schema does not order them or require one when the other is
                    // set.
                    b.Property<DateTimeOffset?>("ExtinguishedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("extinguished_at");

                    // Free text with no unique index, so two sources may record the same path.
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

                    b.Property<string>("State")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("state")
                        .HasDefaultValue("candidate");

                    // Attempts and Successes are separate counters. The database does not check
                    // that Successes stays at or below Attempts, nor that either matches the row
                    // count in track_source_attempts.
                    b.Property<int>("Successes")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("successes")
                        .HasDefaultValue(0);

                    b.Property<long>("TrackId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("track_id");

                    b.HasKey("Id");

                    // Unchanged by Up; it is kept so the target model matches the database after
                    // migration.
                    b.HasIndex("TrackId", "State")
                        .HasDatabaseName("idx_src_try");

                    b.HasIndex("TrackId", "Kind", "Locator")
                        .IsUnique()
                        .HasDatabaseName("ux_track_sources_track_kind_locator");

                    b.ToTable("track_sources", t =>
                        {
                            t.HasCheckConstraint("CK_track_sources_state", "state IN ('materialized','candidate','stale','dead')");
                        });
                });

            // The entity for the table Up creates. Outcome is required text with no list of
            // allowed values, unlike the state columns, so any string is accepted.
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

                    b.HasIndex("SourceId", "AttemptedAt")
                        .HasDatabaseName("idx_source_attempts_prune");

                    b.ToTable("track_source_attempts", (string)null);
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.MetadataObservation", b =>
                {
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Matches the foreign key Up adds last. Unlike the other links, it is optional and
            // does not cascade, so a source that a track has accepted can only be deleted after
            // that track is reset.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.Track", b =>
                {
                    b.HasOne("EvdaVo.HydraTION.Data.TrackSource", null)
                        .WithMany()
                        .HasForeignKey("AcceptedSourceId")
                        .OnDelete(DeleteBehavior.Restrict);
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
                    // Required, so every source belongs to an existing track; track_id leads both
                    // source indexes.
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Required and cascading, so an attempt cannot outlive its source and no attempt row
            // can be saved without a valid source_id.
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
