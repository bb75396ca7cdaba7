/*
 * The Designer half of InitialCreate: the attributes bind it to DownloaderDbContext and give it
 * the first migration id, and BuildTargetModel describes the model as it stands once Up has run,
 * with only tracks, track_sources, metadata_observations and track_metadata. The next migration,
 * WieleZrodelIPlikow, is compared against this model.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EvdaVo.HydraTION.Data.Migrations
{
    [DbContext(typeof(DownloaderDbContext))]
    [Migration("20260917180000_InitialCreate")]
    partial class InitialCreate
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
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

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("kind");

                    b.Property<DateTimeOffset?>("LastAttemptAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_attempt_at");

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

            modelBuilder.Entity("EvdaVo.HydraTION.Data.MetadataObservation", b =>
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
                    b.HasOne("EvdaVo.HydraTION.Data.Track", null)
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });
#pragma warning restore 612, 618
        }
    }
}
