/*
 * Records the complete model of DownloaderDbContext for Entity Framework Core: five entity types
 * mapped to SQLite tables, with their columns, keys, indexes, check constraints and foreign keys.
 * BuildModel first declares each entity's properties and table, then makes a second pass over the
 * same entities to declare the relationships between them. Tracks are the root: observations,
 * metadata fields and sources cascade from a track, attempts cascade from a source, and a track
 * may point back at one source as its accepted one. EF compares the live model with this one when
 * a new migration is added, so it must match the target model of the last migration added.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.Json;

#nullable disable

namespace EvdaVo.HydraTION.Data.Migrations
{
    [DbContext(typeof(DownloaderDbContext))]
    partial class DownloaderDbContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Entities are named by string rather than by CLR type, so this model describes the schema
        /// without touching the entity classes. Those names must still equal the full type names
        /// the context maps, or EF treats the entities as new ones.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            modelBuilder.Entity("EvdaVo.HydraTION.Data.MetadataObservation", b =>
                {
                    // Only the Id columns carry no column-name mapping, so they keep the property
                    // name Id while every other column is snake_case. As an INTEGER primary key
                    // the value is SQLite's rowid, assigned on insert.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<double?>("Confidence")
                        .HasColumnType("REAL")
                        .HasColumnName("confidence");

                    // SQLite has no date type, so DateTimeOffset values are stored as TEXT and
                    // converted by the provider on each read and write.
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

                    // Indexes the foreign key to tracks, so finding or cascade-deleting a track's
                    // observations does not scan the whole table. Nothing here limits how many
                    // observations one track or one provider may have.
                    b.HasIndex("TrackId");

                    // The null argument means no schema, which SQLite does not have.
                    b.ToTable("metadata_observations", (string)null);
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.Track", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Nullable, so a track can exist without an accepted source; the link to
                    // track_sources is declared in the relationship pass below.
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

                    // ValueGeneratedOnAdd with a default means EF leaves the column out of the
                    // INSERT when the property is null, and the database fills in 'candidate'. Any
                    // non-null value is sent as is and must pass CK_tracks_state.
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

                    // Only rows with a hash are indexed, so any number of tracks may still lack a
                    // hash. Two tracks with the same non-null bytes are rejected: inserting a
                    // second track whose content_hash equals an existing one raises a
                    // unique-constraint error.
                    b.HasIndex("ContentHash")
                        .IsUnique()
                        .HasDatabaseName("ux_tracks_content_hash")
                        .HasFilter("content_hash IS NOT NULL");

                    b.ToTable("tracks", t =>
                        {
                            // The database rejects any state outside these eight strings; for
                            // example, an update to 'done' fails. Adding a state in code needs a
                            // migration that changes this constraint.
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

                    // The key is the pair, so each track holds at most one row per field name.
                    // Saving the same field again for a track must update the existing row,
                    // because a second insert violates the key.
                    b.HasKey("TrackId", "Field");

                    b.HasIndex("OriginId");

                    b.ToTable("track_metadata", t =>
                        {
                            // origin_kind must be one of three strings. origin_id is separately
                            // nullable, and no constraint here ties its presence to the kind.
                            t.HasCheckConstraint("CK_track_metadata_origin_kind", "origin_kind IN ('provider','analysis','manual')");
                        });
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSource", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // With a default of 0 and ValueGeneratedOnAdd, EF omits a zero counter from
                    // the INSERT and the database writes 0, so new sources start at 0 attempts
                    // either way. Successes follows the same rule.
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

                    // This index is not unique and puts the track first, so queries filtering a
                    // track's sources by state, or by track alone, can use it.
                    b.HasIndex("TrackId", "State")
                        .HasDatabaseName("idx_src_try");

                    // One track cannot list the same kind and locator twice, while the same kind
                    // and locator on two different tracks is allowed. For example, adding an
                    // identical source row to track 5 a second time fails, but adding it to track
                    // 6 succeeds.
                    b.HasIndex("TrackId", "Kind", "Locator")
                        .IsUnique()
                        .HasDatabaseName("ux_track_sources_track_kind_locator");

                    b.ToTable("track_sources", t =>
                        {
                            // Source states are a separate set from track states; 'candidate' is
                            // both the default and one of the four allowed values.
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

                    // Attempts are ordered by source and then by time. Range queries over one
                    // source's attempts by time, such as deleting those older than a cutoff, can
                    // therefore read a contiguous slice of the index.
                    b.HasIndex("SourceId", "AttemptedAt")
                        .HasDatabaseName("idx_source_attempts_prune");

                    b.ToTable("track_source_attempts", (string)null);
                });

            // Relationship pass. No navigation properties are named (null), so each link exists
            // only as a foreign key property. Deleting a track removes its observations here, and
            // its metadata fields and sources below.
            modelBuilder.Entity("EvdaVo.HydraTION.Data.MetadataObservation", b =>
                {
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.Track", b =>
                {
                    // Restrict means a track_sources row cannot be deleted while any track still
                    // names it in accepted_source_id, so that column must be cleared first. The
                    // key is optional, so there is no IsRequired.
                    b.HasOne("EvdaVo.HydraTION.Data.TrackSource", null)
                        .WithMany()
                        .HasForeignKey("AcceptedSourceId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackMetadataField", b =>
                {
                    // An observation that is the origin of a metadata field cannot be deleted
                    // until that field's origin_id is cleared or the field is removed.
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
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSourceAttempt", b =>
                {
                    // Attempts cascade with their source, so deleting one source removes only its
                    // own attempt rows.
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
