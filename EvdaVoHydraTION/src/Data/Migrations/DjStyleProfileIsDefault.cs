/*
 * Adds an `is_default` flag to the DJ style profile rows of each track and makes sure at most one
 * profile per track carries it. `Up` adds the column and a partial unique index, and `Down`
 * removes both in reverse order. `BuildTargetModel` describes the whole entity model as it stands
 * once `Up` has run. That model covers tables, keys, check constraints and foreign keys for the
 * download, track, source and metadata tables. Because `track_dj_style_profiles` is keyed on
 * `(track_id, style)`, a track can hold many profiles, and the new index is what limits defaults
 * to one of them.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EvdaVo.HydraTION.Data.Migrations;

/// <summary>
/// The attributes bind this migration to `DownloaderDbContext`, and the migration id sets where it
/// falls in the ordered migration history.
/// </summary>
[DbContext(typeof(DownloaderDbContext))]
[Migration("20260920153527_DjStyleProfileIsDefault")]
public class DjStyleProfileIsDefault : Migration
{
	protected override void Up(MigrationBuilder migrationBuilder)
	{
		// The column is non-nullable with default false, so every existing profile row gets 0. No
		// track starts with a default, and the unique index below cannot fail on existing data.
		migrationBuilder.AddColumn<bool>(
			name: "is_default",
			table: "track_dj_style_profiles",
			type: "INTEGER",
			nullable: false,
			defaultValue: false);

		// The index is partial, so only rows with `is_default = 1` enter it, and uniqueness of
		// `track_id` is checked among those rows alone. For example, track 7 with styles A
		// (default) and B (not default) is accepted, but marking B as default too while A still is
		// violates the index. Rows with 0 are never indexed.
		migrationBuilder.CreateIndex(
			name: "idx_track_dj_style_profiles_default",
			table: "track_dj_style_profiles",
			column: "track_id",
			unique: true,
			filter: "is_default = 1");
	}

	/// <summary>
	/// Steps run in the reverse of `Up`: the index filters on `is_default`, so it is dropped before
	/// the column it depends on.
	/// </summary>
	protected override void Down(MigrationBuilder migrationBuilder)
	{
		migrationBuilder.DropIndex(
			name: "idx_track_dj_style_profiles_default",
			table: "track_dj_style_profiles");

		migrationBuilder.DropColumn(
			name: "is_default",
			table: "track_dj_style_profiles");
	}

	/// <summary>
	/// EF Core reads this as the migration's target model, so it must match what the database looks
	/// like after `Up`, including the new property and index on `TrackDjStyleProfile`.
	/// </summary>
	protected override void BuildTargetModel(ModelBuilder modelBuilder)
	{
		#pragma warning disable 612, 618
		modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

		// Entities are named by string rather than by CLR type, so this model does not depend on
		// the entity classes as they are later changed.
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

				// This is a nullable self-reference to another session; the relationship below
				// restricts deletes of a parent session.
				b.Property<long?>("DerivedFromSessionId")
				.HasColumnType("INTEGER")
				.HasColumnName("derived_from_session_id");

				b.Property<string>("FiltersSnapshot")
				.IsRequired()
				.HasColumnType("TEXT")
				.HasColumnName("filters_snapshot");

				// Required link into `resolved_index_cache` by its text `content_hash` key, and it
				// is indexed for that join.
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

				// A null schema leaves the table in the default schema.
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
						// Only the values `target` and `filters` are accepted in `field`; any
						// other value is rejected by the database.
						t.HasCheckConstraint("CK_download_session_edits_field", "field IN ('target','filters')");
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

		modelBuilder.Entity("EvdaVo.HydraTION.Data.ResolvedIndexCacheEntry", b =>
			{
				// The primary key is this text hash, supplied by the caller rather than generated,
				// so inserting the same hash twice fails.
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

				// With a database default, EF omits the column on insert when the property holds
				// its CLR default (null here), and the row then gets `playlist`. The check
				// constraint further down allows only `playlist` or `selection`.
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

				b.ToTable("session_templates", null, t =>
					{
						t.HasCheckConstraint("CK_session_templates_target_kind", "target_kind IN ('playlist','selection')");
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

				// The unique index below filters on `IS NOT NULL`, so any number of tracks may
				// lack a hash while two tracks with the same hash are rejected.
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

				// A new track with no state given starts as `candidate`. The check constraint
				// lists the eight states the column may take.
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

				b.HasIndex("ContentHash")
				.IsUnique()
				.HasDatabaseName("ux_tracks_content_hash")
				.HasFilter("content_hash IS NOT NULL");

				// The same pattern applies to `spotify_id`: nulls are unlimited, and each non-null
				// id may appear on only one track.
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

				// Since the CLR default and the database default are both false, an insert with
				// `IsDefault` false or omitted stores 0, and only true is written explicitly.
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

				// The composite key allows one row per style per track, so the same style cannot
				// be stored twice for a track.
				b.HasKey("TrackId", "Style");

				// The name, uniqueness and filter here must match the index created in `Up`
				// exactly, or EF would detect a difference when comparing later models.
				b.HasIndex("TrackId")
				.IsUnique()
				.HasDatabaseName("idx_track_dj_style_profiles_default")
				.HasFilter("is_default = 1");

				b.ToTable("track_dj_style_profiles", null, t =>
					{
						// Each score is optional but bounded when present: energy and strength
						// accept 1 to 3, and rate accepts 1 to 5. A rate of 6 or an energy of 0 is
						// rejected, while null passes.
						t.HasCheckConstraint("CK_track_dj_style_profiles_energy", "energy IS NULL OR energy BETWEEN 1 AND 3");

						t.HasCheckConstraint("CK_track_dj_style_profiles_rate", "rate IS NULL OR rate BETWEEN 1 AND 5");

						t.HasCheckConstraint("CK_track_dj_style_profiles_strength", "strength IS NULL OR strength BETWEEN 1 AND 3");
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

				// This key holds one approved value per field name per track; a second value for
				// the same field must update the row rather than insert another.
				b.HasKey("TrackId", "Field");

				b.HasIndex("OriginId");

				b.ToTable("track_metadata", null, t =>
					{
						// `origin_kind` accepts only `provider`, `analysis` or `manual`, while
						// `origin_id` stays nullable, so a row need not point at an observation.
						t.HasCheckConstraint("CK_track_metadata_origin_kind", "origin_kind IN ('provider','analysis','manual')");
					});
			});

		modelBuilder.Entity("EvdaVo.HydraTION.Data.TrackSource", b =>
			{
				b.Property<long>("Id")
				.ValueGeneratedOnAdd()
				.HasColumnType("INTEGER");

				// `Attempts` and `Successes` fall back to 0 through database defaults when left at
				// the CLR default on insert.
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

				// The index on `(track_id, state)` serves lookups of a track's sources filtered by
				// state.
				b.HasIndex("TrackId", "State")
				.HasDatabaseName("idx_src_try");

				// Uniqueness covers track, kind and locator together, so the same locator can
				// appear under different tracks or kinds but only once per pair.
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

				b.Property<string>("Outcome")
				.IsRequired()
				.HasColumnType("TEXT")
				.HasColumnName("outcome");

				b.Property<long>("SourceId")
				.HasColumnType("INTEGER")
				.HasColumnName("source_id");

				b.HasKey("Id");

				// The index orders attempts by source and then time, which supports range scans
				// over a source's attempt history.
				b.HasIndex("SourceId", "AttemptedAt")
				.HasDatabaseName("idx_source_attempts_prune");

				b.ToTable("track_source_attempts", (string)null);
			});

		// This second pass over the entities adds the foreign keys. A null navigation name means
		// the relationship exists only as a key column, with no navigation property.
		modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSession", b =>
			{
				// Restrict blocks deleting a session while another session still names it in
				// `derived_from_session_id`.
				b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
				.WithMany()
				.HasForeignKey("DerivedFromSessionId")
				.OnDelete(DeleteBehavior.Restrict);

				b.HasOne("EvdaVo.HydraTION.Data.ResolvedIndexCacheEntry", null)
				.WithMany()
				.HasForeignKey("IndexSnapshotHash")
				.OnDelete(DeleteBehavior.Restrict)
				.IsRequired();

				// Deleting a template clears `template_id` on its sessions instead of removing
				// them.
				b.HasOne("EvdaVo.HydraTION.Data.SessionTemplate", null)
				.WithMany()
				.HasForeignKey("TemplateId")
				.OnDelete(DeleteBehavior.SetNull);
			});

		modelBuilder.Entity("EvdaVo.HydraTION.Data.DownloadSessionEdit", b =>
			{
				// Edits are deleted along with their session.
				b.HasOne("EvdaVo.HydraTION.Data.DownloadSession", null)
				.WithMany()
				.HasForeignKey("SessionId")
				.OnDelete(DeleteBehavior.Cascade)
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

		modelBuilder.Entity("EvdaVo.HydraTION.Data.Track", b =>
			{
				// Tracks and sources reference each other. A source cannot be removed on its own
				// while a track names it as `accepted_source_id`, whereas sources cascade from
				// their track below.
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
				// Restrict keeps an observation from being deleted while a metadata field cites it
				// as its origin, even though deleting the track cascades to both.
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
				// Attempts are removed together with their source, and sources together with their
				// track, so deleting a track clears its whole attempt history.
				b.HasOne("EvdaVo.HydraTION.Data.TrackSource", null)
				.WithMany()
				.HasForeignKey("SourceId")
				.OnDelete(DeleteBehavior.Cascade)
				.IsRequired();
			});
		#pragma warning restore 612, 618
	}
}
