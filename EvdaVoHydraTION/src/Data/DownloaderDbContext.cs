/*
 * The Entity Framework Core context of the downloader's SQLite database. Built from a file path it
 * configures SQLite on that file itself; built from options it takes them as given and reports an
 * empty DatabasePath. ConfigureConnection opens the connection and gives it a busy timeout, so a
 * statement waits for another connection's lock instead of failing at once; the connection then
 * stays open until the context is disposed. OnModelCreating maps every entity to its snake_case
 * table with the keys, indexes, defaults, check constraints and foreign keys that the migrations
 * and their model snapshot record. No entity has navigation properties.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace EvdaVo.HydraTION.Data;

/// <summary>
/// Both constructors feed one configuration path: OnConfiguring configures SQLite only when no
/// provider came in through options, and OnModelCreating sets the snake_case column names that the
/// check constraints and index filters below spell out.
/// </summary>
public class DownloaderDbContext : DbContext
{
    /// <summary>
    /// Milliseconds a statement waits on a locked database before SQLite reports it busy.
    /// </summary>
    private const int BusyTimeoutMs = 5000;

    /// <summary>
    /// Calls the base constructor without options, so OnConfiguring later finds the builder
    /// unconfigured and points SQLite at this path.
    /// </summary>
    public DownloaderDbContext(string databasePath)
    {
        // The path is stored before EF Core first uses the context, which is when OnConfiguring
        // runs and reads it.
        DatabasePath = databasePath;
    }

    /// <summary>
    /// DatabasePath keeps its empty initializer here; if these options already name a provider,
    /// OnConfiguring adds nothing.
    /// </summary>
    public DownloaderDbContext(DbContextOptions<DownloaderDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// The database file the context was built for; empty when it was built from options.
    /// </summary>
    public string DatabasePath { get; } = "";

    /// <summary>
    /// Each set is fetched through Set&lt;T&gt;() when the property is read instead of being held
    /// in a field; the table names come from ToTable below, not from these property names.
    /// </summary>
    public DbSet<ArchiveRemoval> ArchiveRemovals => Set<ArchiveRemoval>();
    public DbSet<DownloadSession> DownloadSessions => Set<DownloadSession>();
    public DbSet<DownloadSessionEdit> DownloadSessionEdits => Set<DownloadSessionEdit>();
    public DbSet<ExportRecord> ExportRecords => Set<ExportRecord>();
    public DbSet<FileOperation> FileOperations => Set<FileOperation>();
    public DbSet<IdentityBackfillMark> IdentityBackfillMarks => Set<IdentityBackfillMark>();
    public DbSet<MetadataObservation> MetadataObservations => Set<MetadataObservation>();
    public DbSet<PoolAlias> PoolAliases => Set<PoolAlias>();
    public DbSet<PoolAliasPrompt> PoolAliasPrompts => Set<PoolAliasPrompt>();
    public DbSet<PoolEntry> PoolEntries => Set<PoolEntry>();
    public DbSet<PoolRound> PoolRounds => Set<PoolRound>();
    public DbSet<PoolSession> PoolSessions => Set<PoolSession>();
    public DbSet<PoolTransferState> PoolTransferStates => Set<PoolTransferState>();
    public DbSet<QueueEntry> QueueEntries => Set<QueueEntry>();
    public DbSet<ResolvedIndexCacheEntry> ResolvedIndexCache => Set<ResolvedIndexCacheEntry>();
    public DbSet<RowIdentity> RowIdentities => Set<RowIdentity>();
    public DbSet<SessionArchiveEntry> SessionArchive => Set<SessionArchiveEntry>();
    public DbSet<SessionTemplate> SessionTemplates => Set<SessionTemplate>();
    public DbSet<SessionTrackState> SessionTrackStates => Set<SessionTrackState>();
    public DbSet<Track> Tracks => Set<Track>();
    public DbSet<TrackDjStyleProfile> TrackDjStyleProfiles => Set<TrackDjStyleProfile>();
    public DbSet<TrackIdentity> TrackIdentities => Set<TrackIdentity>();
    public DbSet<TrackLock> TrackLocks => Set<TrackLock>();
    public DbSet<TrackMetadataField> TrackMetadataFields => Set<TrackMetadataField>();
    public DbSet<TrackSource> TrackSources => Set<TrackSource>();
    public DbSet<TrackSourceAttempt> TrackSourceAttempts => Set<TrackSourceAttempt>();

    /// <summary>
    /// Opens the connection and sets its busy timeout. The setting lives on the connection, so the
    /// connection is kept open for the rest of the context's life.
    /// </summary>
    public void ConfigureConnection()
    {
        Database.OpenConnection();
        Database.ExecuteSqlRaw("PRAGMA busy_timeout = " + BusyTimeoutMs);
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // IsConfigured is true when the options constructor brought a provider, so only the path
        // constructor reaches UseSqlite; the builder produces the connection string from the path.
        if (!optionsBuilder.IsConfigured)
            optionsBuilder.UseSqlite(new SqliteConnectionStringBuilder { DataSource = DatabasePath }.ToString());
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ArchiveRemoval>(e =>
        {
            // The check constraint is written against the column name "method", which exists only
            // because the snake_case loop at the end of this method renames the property.
            e.ToTable("session_archive_removals", t =>
                t.HasCheckConstraint("CK_session_archive_removals_method", "method IN ('trash','permanent','unknown')"));
            e.HasIndex(x => x.SessionName);
        });

        modelBuilder.Entity<DownloadSession>(e =>
        {
            e.ToTable("download_sessions");
            // A session points at the session it was derived from; Restrict blocks deleting a
            // session while derived sessions still reference it.
            e.HasOne<DownloadSession>().WithMany().HasForeignKey(x => x.DerivedFromSessionId).OnDelete(DeleteBehavior.Restrict);
            // The foreign key targets the cache's ContentHash key, so a session's
            // IndexSnapshotHash must match a cached entry, and that entry can't be deleted while
            // sessions use it.
            e.HasOne<ResolvedIndexCacheEntry>().WithMany().HasForeignKey(x => x.IndexSnapshotHash).OnDelete(DeleteBehavior.Restrict);
            // Deleting a template clears TemplateId on its sessions instead of deleting them.
            e.HasOne<SessionTemplate>().WithMany().HasForeignKey(x => x.TemplateId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<DownloadSessionEdit>(e =>
        {
            e.ToTable("download_session_edits", t =>
                t.HasCheckConstraint("CK_download_session_edits_field", "field IN ('target','filters')"));
            // Deleting a session deletes its edits with it.
            e.HasOne<DownloadSession>().WithMany().HasForeignKey(x => x.SessionId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ExportRecord>(e =>
        {
            e.ToTable("export_records", t =>
                t.HasCheckConstraint("CK_export_records_state", "state IN ('planned','copied','tagged','ready_for_import','needs_decision','cancelled','failed','replaced')"));
            // ExportId is the key, in place of the Id convention.
            e.HasKey(x => x.ExportId);
            // EF Core leaves a property out of the INSERT when it holds its CLR default, so the
            // column default is used: a record added with CreatedFiles null is stored with "[]",
            // and null hashes or StyleKey become "".
            e.Property(x => x.AliasStyleId).HasDefaultValue(0);
            e.Property(x => x.CreatedFiles).HasDefaultValue("[]");
            e.Property(x => x.SourceHash).HasDefaultValue("");
            e.Property(x => x.StyleKey).HasDefaultValue("");
            e.Property(x => x.TargetHash).HasDefaultValue("");
            // The filter limits uniqueness to active states: two planned exports to the same
            // target, location and alias style conflict, but once one is cancelled, failed or
            // replaced, the place can be planned again.
            e.HasIndex(x => new { x.Target, x.LocationNorm, x.AliasStyleId })
                .IsUnique()
                .HasDatabaseName("ux_export_records_place_active")
                .HasFilter("state IN ('planned','copied','tagged','ready_for_import','needs_decision')");
            e.HasIndex(x => new { x.TrackId, x.Target, x.State })
                .HasDatabaseName("idx_export_records_track_state");
            // A second active-only unique index that also includes the track and target hash, so
            // the same content can't be planned twice for one place.
            e.HasIndex(x => new { x.TrackId, x.Target, x.LocationNorm, x.AliasStyleId, x.TargetHash })
                .IsUnique()
                .HasDatabaseName("ux_export_records_content_active")
                .HasFilter("state IN ('planned','copied','tagged','ready_for_import','needs_decision')");
            // A track that still has export records can't be deleted.
            e.HasOne<Track>().WithMany().HasForeignKey(x => x.TrackId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<FileOperation>(e =>
        {
            e.ToTable("file_operations", t =>
                t.HasCheckConstraint("CK_file_operations_state", "state IN ('planned','done','skipped_locked','failed','interrupted','missing')"));
            e.HasIndex(x => new { x.SessionName, x.TrackBaseName, x.State })
                .HasDatabaseName("idx_file_operations_track_state");
        });

        modelBuilder.Entity<IdentityBackfillMark>(e =>
        {
            e.ToTable("identity_backfill");
            // Ids are never generated here, so every mark must be inserted with the Id the caller
            // chooses.
            e.Property(x => x.Id).ValueGeneratedNever();
        });

        modelBuilder.Entity<MetadataObservation>(e =>
        {
            e.ToTable("metadata_observations");
            e.HasOne<Track>().WithMany().HasForeignKey(x => x.TrackId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<PoolAlias>(e =>
        {
            e.ToTable("pool_aliases", t =>
                t.HasCheckConstraint("CK_pool_aliases_position", "position BETWEEN 1 AND 3"));
            e.Property(x => x.Enabled).HasDefaultValue(true);
            e.HasIndex(x => new { x.PoolEntryId, x.Position }).IsUnique();
            e.HasOne<PoolEntry>().WithMany().HasForeignKey(x => x.PoolEntryId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<PoolAliasPrompt>(e =>
        {
            e.ToTable("pool_alias_prompts", t =>
                t.HasCheckConstraint("CK_pool_alias_prompts_state", "state IN ('waiting','deferred','muted')"));
            // One prompt per base name within a pool session.
            e.HasIndex(x => new { x.PoolSessionId, x.BaseName }).IsUnique();
            e.HasOne<PoolSession>().WithMany().HasForeignKey(x => x.PoolSessionId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<PoolEntry>(e =>
        {
            e.ToTable("pool_entries", t =>
                t.HasCheckConstraint("CK_pool_entries_source", "source IN ('spotify','manual','csv')"));
            // Because EF Core omits a property holding its CLR default, an entry inserted with
            // DefinitionVersion 0 is stored as 1.
            e.Property(x => x.DefinitionVersion).HasDefaultValue(1);
            e.Property(x => x.RepairOpen).HasDefaultValue(false);
            e.HasIndex(x => new { x.PoolSessionId, x.Position });
            // Unique only among non-null Spotify IDs, so manual or CSV entries without an ID can
            // repeat in a session.
            e.HasIndex(x => new { x.PoolSessionId, x.SpotifyId })
                .IsUnique()
                .HasFilter("spotify_id IS NOT NULL");
            e.HasOne<PoolSession>().WithMany().HasForeignKey(x => x.PoolSessionId).OnDelete(DeleteBehavior.Restrict);
            // Deleting a track unlinks pool entries from it rather than removing them.
            e.HasOne<Track>().WithMany().HasForeignKey(x => x.TrackId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<PoolRound>(e =>
        {
            e.ToTable("pool_rounds", t =>
                t.HasCheckConstraint("CK_pool_rounds_outcome", "outcome IN ('no_match','transfer_failed','downloaded')"));
            e.Property(x => x.TransfersFailed).HasDefaultValue(0);
            e.HasIndex(x => new { x.PoolSessionId, x.BaseName, x.Outcome });
            e.HasOne<PoolSession>().WithMany().HasForeignKey(x => x.PoolSessionId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<PoolSession>(e =>
        {
            e.ToTable("pool_sessions");
            // A folder key identifies at most one pool session.
            e.HasIndex(x => x.FolderKey).IsUnique();
        });

        modelBuilder.Entity<PoolTransferState>(e =>
        {
            e.ToTable("pool_transfer_states");
            // One transfer state per base name within a pool session.
            e.HasIndex(x => new { x.PoolSessionId, x.BaseName }).IsUnique();
            e.HasOne<PoolSession>().WithMany().HasForeignKey(x => x.PoolSessionId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<QueueEntry>(e =>
        {
            e.ToTable("queue_entries");
            e.HasIndex(x => new { x.SessionId, x.Position })
                .HasDatabaseName("idx_queue_entries_session_position");
            e.HasOne<DownloadSession>().WithMany().HasForeignKey(x => x.SessionId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ResolvedIndexCacheEntry>(e =>
        {
            e.ToTable("resolved_index_cache");
            // The content hash is the key; download sessions reference it through
            // IndexSnapshotHash.
            e.HasKey(x => x.ContentHash);
        });

        modelBuilder.Entity<RowIdentity>(e =>
        {
            e.ToTable("row_identity");
            // A row identity is keyed by folder and row together.
            e.HasKey(x => new { x.FolderKey, x.RowKey });
        });

        modelBuilder.Entity<SessionArchiveEntry>(e =>
        {
            e.ToTable("session_archive");
            e.HasKey(x => x.SessionName);
        });

        modelBuilder.Entity<SessionTemplate>(e =>
        {
            e.ToTable("session_templates", t =>
                t.HasCheckConstraint("CK_session_templates_target_kind", "target_kind IN ('playlist','selection')"));
            // A template inserted with TargetKind null is stored as "playlist", which also
            // satisfies the check constraint.
            e.Property(x => x.TargetKind).HasDefaultValue("playlist");
        });

        modelBuilder.Entity<SessionTrackState>(e =>
        {
            e.ToTable("session_track_state", t =>
            {
                t.HasCheckConstraint("CK_session_track_state_review_state", "review_state IN ('pending','accepted','rejected','kept_bad')");
                t.HasCheckConstraint("CK_session_track_state_slot", "slot IN ('primary','alternative')");
            });
            // Because Slot is part of the key, each track base name in a session has at most one
            // primary and one alternative row.
            e.HasKey(x => new { x.SessionName, x.TrackBaseName, x.Slot });
        });

        modelBuilder.Entity<Track>(e =>
        {
            e.ToTable("tracks", t =>
                t.HasCheckConstraint("CK_tracks_state", "state IN ('candidate','downloading','quarantine','rejected','accepted','tagged','exporting','exported')"));
            // A track inserted with State null starts as "candidate".
            e.Property(x => x.State).HasDefaultValue("candidate");
            // Both unique indexes skip nulls, so any number of tracks can lack a hash or a Spotify
            // ID, while two tracks with the same hash or ID are rejected.
            e.HasIndex(x => x.ContentHash)
                .IsUnique()
                .HasDatabaseName("ux_tracks_content_hash")
                .HasFilter("content_hash IS NOT NULL");
            e.HasIndex(x => x.SpotifyId)
                .IsUnique()
                .HasDatabaseName("ux_tracks_spotify_id")
                .HasFilter("spotify_id IS NOT NULL");
            // A source recorded as a track's accepted source can't be deleted while that track
            // points at it.
            e.HasOne<TrackSource>().WithMany().HasForeignKey(x => x.AcceptedSourceId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<TrackDjStyleProfile>(e =>
        {
            e.ToTable("track_dj_style_profiles", t =>
            {
                t.HasCheckConstraint("CK_track_dj_style_profiles_energy", "energy IS NULL OR energy BETWEEN 1 AND 3");
                t.HasCheckConstraint("CK_track_dj_style_profiles_rate", "rate IS NULL OR rate BETWEEN 1 AND 5");
                t.HasCheckConstraint("CK_track_dj_style_profiles_strength", "strength IS NULL OR strength BETWEEN 1 AND 3");
            });
            // The key allows one profile per style per track; the filtered unique index below
            // allows only one row with is_default = 1 per track, so a second default profile for
            // track 7 fails even under a different style.
            e.HasKey(x => new { x.TrackId, x.Style });
            e.Property(x => x.IsDefault).HasDefaultValue(false);
            e.HasIndex(x => x.TrackId)
                .IsUnique()
                .HasDatabaseName("idx_track_dj_style_profiles_default")
                .HasFilter("is_default = 1");
            // Deleting a track deletes its style profiles.
            e.HasOne<Track>().WithMany().HasForeignKey(x => x.TrackId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<TrackIdentity>(e =>
        {
            e.ToTable("track_identity");
            // Plain, non-unique indexes for finding identities by Spotify ID or by normalized
            // artist and title.
            e.HasIndex(x => x.SpotifyId);
            e.HasIndex(x => new { x.NormArtist, x.NormTitle });
        });

        modelBuilder.Entity<TrackLock>(e =>
        {
            e.ToTable("track_locks");
            e.HasKey(x => new { x.SessionName, x.TrackBaseName });
        });

        modelBuilder.Entity<TrackMetadataField>(e =>
        {
            e.ToTable("track_metadata", t =>
                t.HasCheckConstraint("CK_track_metadata_origin_kind", "origin_kind IN ('provider','analysis','manual')"));
            // Each field name appears once per track; OriginId points at the observation the value
            // came from.
            e.HasKey(x => new { x.TrackId, x.Field });
            // An observation that fields still cite can't be deleted, although deleting the track
            // cascades to both.
            e.HasOne<MetadataObservation>().WithMany().HasForeignKey(x => x.OriginId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Track>().WithMany().HasForeignKey(x => x.TrackId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<TrackSource>(e =>
        {
            e.ToTable("track_sources", t =>
                t.HasCheckConstraint("CK_track_sources_state", "state IN ('materialized','candidate','stale','dead')"));
            e.Property(x => x.Attempts).HasDefaultValue(0);
            e.Property(x => x.Successes).HasDefaultValue(0);
            e.Property(x => x.State).HasDefaultValue("candidate");
            // The unique (TrackId, Kind, Locator) index is what the legacy import relies on when
            // it rebuilds the same locator JSON for the same peer and file.
            e.HasIndex(x => new { x.TrackId, x.State })
                .HasDatabaseName("idx_src_try");
            e.HasIndex(x => new { x.TrackId, x.Kind, x.Locator })
                .IsUnique()
                .HasDatabaseName("ux_track_sources_track_kind_locator");
            // A download session that sources reference can't be deleted.
            e.HasOne<DownloadSession>().WithMany().HasForeignKey(x => x.SessionId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Track>().WithMany().HasForeignKey(x => x.TrackId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<TrackSourceAttempt>(e =>
        {
            e.ToTable("track_source_attempts");
            // The index orders a source's attempts by time.
            e.HasIndex(x => new { x.SourceId, x.AttemptedAt })
                .HasDatabaseName("idx_source_attempts_prune");
            e.HasOne<TrackSource>().WithMany().HasForeignKey(x => x.SourceId).OnDelete(DeleteBehavior.Cascade);
        });

        // Every column is snake_case, except the generated Id keys of these tables, which kept
        // their property name.
        Type[] keepIdName =
        [
            typeof(DownloadSession), typeof(DownloadSessionEdit), typeof(MetadataObservation), typeof(QueueEntry),
            typeof(SessionTemplate), typeof(Track), typeof(TrackSource), typeof(TrackSourceAttempt),
        ];
        // This runs after every entity above is configured, so it renames all mapped properties,
        // including those of entities configured only through their DbSet.
        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            foreach (var property in entity.GetProperties())
            {
                // Id properties of entities outside the list fall through and become "id".
                if (property.Name == "Id" && keepIdName.Contains(entity.ClrType)) continue;
                // This overrides the property name as column name, which is what the check
                // constraints, index filters and named indexes above expect.
                property.SetColumnName(SnakeCase(property.Name));
            }
        }
    }

    /// <summary>
    /// Puts an underscore before each uppercase letter except the first and lowercases everything:
    /// "DerivedFromSessionId" becomes "derived_from_session_id" and "Id" becomes "id"; a run of
    /// capitals splits letter by letter, so "AB" becomes "a_b".
    /// </summary>
    private static string SnakeCase(string name)
    {
        // The extra 8 characters are only initial capacity for the inserted underscores; the
        // builder grows if more are needed.
        var text = new System.Text.StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            // The i > 0 test keeps a leading capital from producing a leading underscore; digits
            // and lowercase letters never add one.
            if (char.IsUpper(name[i]) && i > 0) text.Append('_');
            text.Append(char.ToLowerInvariant(name[i]));
        }
        return text.ToString();
    }
}
