/*
 * Keeps the engine's in-memory queue and mirrors it into SQLite queue entries, then records search
 * rounds and alias prompts for the pool. The constructor fills in a default for every injectable
 * dependency, resumes stored entries, and then starts the main, metadata and wishlist loops at
 * once. The shared list `_items` is guarded by `_lock`: each method takes a snapshot under the
 * lock and does its database work outside it, in a fresh context. Entries carry this instance's
 * claim token and a heartbeat. Storage failures become log events instead of exceptions, except
 * where a filter lets them propagate.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Soulseek;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Services;

public sealed partial class DownloadQueueEngine : IAsyncDisposable
{
    private const int MaxCandidatesToTry = 3;

    private readonly DownloaderCredentials _credentials;
    private readonly Func<(string Username, string Password)> _soulseekCredentials;
    private readonly string _quarantineRoot;
    private readonly Action<EngineEvent> _report;
    private readonly Func<QualityFilter, ISoulseekDownloadService> _soulseekFactory;
    private readonly Func<string, CancellationToken, Task<List<PlaylistTrack>>> _playlistLoader;
    private readonly Func<MetadataJob, CancellationToken, Task<string>>? _metadataFetcher;
    private readonly string _databasePath;
    private readonly SessionReview _review;
    private readonly AudioRemoval _audio;

    /// <summary>
    /// The 15-second refresh interval below fits four times into this 60-second window.
    /// </summary>
    private const int HeartbeatStaleAfterSeconds = 60;
    private const int HeartbeatIntervalSeconds = 15;
    private const int ResumeRetryMarginSeconds = 5;
    private (DateTimeOffset At, HashSet<long> Ids)? _resumeRetry;

    private readonly Task _loop;
    private readonly Task _metadataLoop;
    private readonly Task _wishlistLoop;

    public const int WishlistIntervalFallbackSeconds = 720;

    private int _searching;
    private int _downloading;
    private DiskPause _pause;
    private readonly Func<string, string> _volumeKeyOf;
    private int _diskFailureStreak;
    private readonly Func<string, bool> _allowUnit;
    private readonly Func<string, bool> _isArchivedSession;

    /// <param name="credentials">Same credentials as <see cref="SoulseekDownloadService"/>.</param>
    /// <param name="quarantineRoot">Target quarantine directory (sessions as subfolders).</param>
    /// <param name="report">Callback for progress/logs (worker thread).</param>
    /// <param name="soulseekFactory">Override for tests (fake search service).</param>
    /// <param name="playlistLoader">Override for tests (fake Spotify).</param>
    /// <param name="metadataFetcher">Optional metadata fetcher applied to successful downloads.</param>
    /// <param name="databasePath">Database path (null = portable/LocalAppData default).</param>
    /// <param name="searchLimits">Limits for automatic search and 429 control; null — defaults.</param>
    /// <param name="searchTelemetry">Sink for search telemetry; null — NullSearchTelemetry.Instance.</param>
    /// <param name="allowUnit">Subscription gate consulted with a unit name. No default, because a default would be a silent bypass (fail-fast).</param>
    /// <param name="soulseekCredentials">
    /// Account used for the download queue (username, password), read when needed rather than captured once. Null = the credentials given to the
    /// constructor.
    /// </param>
    /// <param name="isArchivedSession">
    /// Gate before a wishlist round touches a playlist: true means the session was archived and must not be tended any more. null — every session is
    /// taken as not archived.
    /// </param>
    public DownloadQueueEngine(
        DownloaderCredentials credentials,
        string quarantineRoot,
        Action<EngineEvent> report,
        Func<QualityFilter, ISoulseekDownloadService>? soulseekFactory = null,
        Func<string, CancellationToken, Task<List<PlaylistTrack>>>? playlistLoader = null,
        Func<MetadataJob, CancellationToken, Task<string>>? metadataFetcher = null,
        string? databasePath = null,
        SearchLimits? searchLimits = null,
        ISearchTelemetry? searchTelemetry = null,
        Func<string, bool>? allowUnit = null,
        Func<(string Username, string Password)>? soulseekCredentials = null,
        Func<string, bool>? isArchivedSession = null,
        Func<string, string>? volumeKeyOf = null)
    {
        _volumeKeyOf = volumeKeyOf ?? DiskVolumes.KeyOf;
        // The static lambda captures nothing and answers false, so no session is ever treated as
        // archived.
        _isArchivedSession = isArchivedSession ?? (static _ => false);

        // Absence of the gate is a security problem, not a feature left to the default: the engine is the one that logs in and imports playlists —
        // failing fast beats running without the subscription gate.
        _allowUnit = allowUnit ?? throw new ArgumentNullException(nameof(allowUnit),
            "DownloadQueueEngine wymaga bramki subskrypcji (allowUnit).");
        _credentials = credentials;
        // The fallback reads the constructor's credentials object on each call, so it returns
        // whatever that object holds at the time of the call.
        _soulseekCredentials = soulseekCredentials ?? (() => (credentials.SoulseekUsername, credentials.SoulseekPassword));
        _quarantineRoot = quarantineRoot;
        _report = report;
        _searchLimits = searchLimits ?? SearchLimits.Default;
        _telemetry = searchTelemetry ?? NullSearchTelemetry.Instance;
        // The default factory builds a new download service for each quality filter it is given.
        // Every service shares the engine's search limits and telemetry.
        _soulseekFactory = soulseekFactory ?? (filter => new SoulseekDownloadService(
            filter,
            _searchLimits,
            _telemetry));
        // The default loader creates a new Spotify client on every call. It then fetches the
        // playlist's tracks with the same cancellation token.
        _playlistLoader = playlistLoader ?? (async (url, ct) =>
        {
            var spotify = await SpotifyPlaylistService.CreateAsync(
                credentials.SpotifyClientId,
                credentials.SpotifyClientSecret,
                ct);
            return await spotify.GetTracksAsync(url, ct);
        });
        _metadataFetcher = metadataFetcher;
        _databasePath = databasePath ?? DownloaderPaths.ResolveDatabasePath();
        // AudioRemoval and SessionReview are both tied to the same resolved database path.
        _audio = new AudioRemoval(_databasePath);

        // SessionReview gets the factory method rather than a context, so it opens its own
        // short-lived contexts.
        _review = new SessionReview(NewDb);
        // Automatic metadata starts on only when a fetcher was supplied. It can be toggled later
        // through the property.
        AutoMetadata = metadataFetcher != null;
        // Stored entries are resumed before any loop is started.
        ResumeQueueEntries();
        // The loops start from the constructor, so the engine works as soon as it is built. Every
        // field they read is already assigned above or by a field initializer.
        _loop = Task.Run(LoopAsync);
        _metadataLoop = Task.Run(MetadataLoopAsync);
        _wishlistLoop = Task.Run(WishlistLoopAsync);
    }

    public int Parallelism { get; set; } = 3;

    /// <summary>When a search in the whole network returns no matches at all, a new attempt is not made immediately: the network may yet differ.</summary>
    internal TimeSpan NoNetworkRetryDelay { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>How many failed transfer attempts to one track the engine tolerates before ending it as a download failure; below the limit the track goes back to Pending (and is eligible for the next round).</summary>
    public int TransferFailureMax { get; set; } = 3;

    /// <summary>How many rounds without a match a track needs before an alias is asked for.</summary>
    public int AliasThreshold { get; set; } = 7;

    /// <summary>How many aliases one track may accumulate at all.</summary>
    public int AliasMaxPerTrack { get; set; } = 3;

    public bool AutoMetadata { get; set; }

    /// <summary>
    /// Reads the limit through on each access, so it always matches `_searchLimits`.
    /// </summary>
    private int MaxConcurrentSearches => _searchLimits.MaxConcurrentSearches;

    /// <summary>
    /// Volatile, so a value written on one thread is seen by the loops running on other threads.
    /// </summary>
    private volatile bool _closing;

    private ISoulseekDownloadService? _soulseek;

    /// <summary>The limits the automatic search uses while a session is downloading through this engine.</summary>
    private readonly SearchLimits _searchLimits;
    private readonly ISearchTelemetry _telemetry;

    private const int SearchFdReserve = 4000;
    private bool _fdPressureLogged;
    private int? _fdOpenCached;

    /// <summary>
    /// A unique token per engine instance, written as 32 hex digits without hyphens. Queue rows
    /// whose claim equals it belong to this instance.
    /// </summary>
    private readonly string _claimedBy = Guid.NewGuid().ToString("N");
    /// <summary>
    /// MinValue makes the first heartbeat check pass immediately.
    /// </summary>
    private DateTimeOffset _lastHeartbeatAt = DateTimeOffset.MinValue;

    /// <summary>
    /// Guards `_items`. Readers copy what they need while holding it and release it before any
    /// database call.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<Item> _items = [];
    /// <summary>
    /// Session keys are compared case-insensitively.
    /// </summary>
    private readonly Dictionary<string, SessionContext> _sessions = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _perPeer = new();
    /// <summary>
    /// Starts with no permits and has effectively no cap. Each `Changed` call adds one permit, so
    /// changes made while no one is waiting are not lost.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, int.MaxValue);

    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>One at a time for connecting the Soulseek client.</summary>
    private readonly SemaphoreSlim _connectLock = new(1, 1);

    private DateTimeOffset _fdSampledAt = DateTimeOffset.MinValue;
    private readonly HashSet<string> _targetMarks = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _volumeKeyCache = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _metadataWake = new(0, int.MaxValue);
    private readonly ConcurrentDictionary<Task, byte> _inFlight = new();
    private readonly Dictionary<string, int> _heldSessions = new(StringComparer.OrdinalIgnoreCase);

    private static bool IsFileGone(string directory, string trackBaseName)
    {
        // A missing or unreadable sidecar gives null, which counts as the file not being gone.
        var metadata = TrackMetadata.Read(TrackMetadata.SidecarPath(directory, trackBaseName));
        return metadata is not null && metadata.IsFileGone;
    }

    private async Task RecordRoundAsync(Item item, string outcome, CancellationToken ct, int transfersFailed = 0)
    {
        try
        {
            using var db = NewDb();
            // Rounds searched through an alias are attributed to that alias; all other rounds
            // count as plain queue rounds.
            var origin = item.AliasId is long aliasId ? AttemptOrigin.Alias(aliasId) : "queue";
            // A false result means the round was not stored. That case is only logged and does not
            // count as an error.
            if (!await PoolRounds.RecordAsync(db, item.Session.Directory, item.Track.Title, item.Track.PrimaryArtist,
                    outcome, origin, ct, transfersFailed, item.RoundStartedAt))
            {
                LogKey("msg.log.record_round.01", item.Id, ("track", Tag(item)), ("outcome", outcome));
            }
        }
        catch (Exception e) when (PoolRounds.IsSwallowableWriteError(e))
        {
            // Only errors the pool code classes as swallowable are logged here; any other
            // exception reaches the caller.
            LogKey("msg.log.err.record_round.01", item.Id,
                ("track", Tag(item)), ("outcome", outcome), ("error_type", e.GetType().Name));
        }
    }

    /// <summary>
    /// Copies the stored alias's id, query, format and minimum quality into the engine's query
    /// type.
    /// </summary>
    private static AliasQuery ToAliasQuery(PoolAlias alias) =>
        new(alias.Id, alias.Query, alias.Format, alias.MinQuality);

    private async Task<PoolAliases.EngineView?> LoadAliasViewAsync(Item item)
    {
        try
        {
            using var db = NewDb();
            // `CancellationToken.None` keeps the load from being cut short by shutdown. A
            // swallowed storage error returns null, and callers treat null as having no alias
            // view.
            return await PoolAliases.LoadForEngineAsync(db, item.Session.Directory, item.Track.Title, item.Track.PrimaryArtist,
                CancellationToken.None);
        }
        catch (Exception e) when (PoolRounds.IsSwallowableWriteError(e))
        {
            LogKey("msg.log.err.load_alias_view.01", item.Id, ("track", Tag(item)), ("error_type", e.GetType().Name));
            return null;
        }
    }

    private async Task RunAliasPromptStepAsync(Item item, PoolAliases.EngineView? view, CancellationToken ct)
    {
        // Caps the aliases per track at 3 whatever the setting says. For example, with the default
        // of 3 and 3 aliases already stored, no prompt is made; with 2 stored, the step goes on.
        if (view is null || view.Total >= Math.Min(PoolAliases.ClampMax(AliasMaxPerTrack), 3))
            return;

        await RunPoolStateStepAsync(item, "prośba o alias", async db =>
        {
            var count = await PoolRounds.NoMatchCountAsync(db, view.PoolSessionId, item.Track.Title, item.Track.PrimaryArtist, ct);
            // With the default threshold of 7, six no-match rounds do nothing and the seventh
            // moves the track into the waiting-for-alias state.
            var entered = count >= AliasConfig.ClampThreshold(AliasThreshold);
            if (entered)
                entered = await PoolAliasPrompts.EnterWaitingAsync(db, view.PoolSessionId, item.Track.Title, item.Track.PrimaryArtist, ct);
            // Logs only when entering the waiting state reported true.
            if (entered)
                LogKey("msg.log.run_alias_prompt_step.01", item.Id, ("track", Tag(item)), ("count", count));
        });
    }

    /// <summary>
    /// Runs one pool-state step in its own context, which is disposed afterwards. It returns true
    /// on success and false when a swallowable storage error was logged; other exceptions
    /// propagate.
    /// </summary>
    private async Task<bool> RunPoolStateStepAsync(Item item, string what, Func<DownloaderDbContext, Task> step)
    {
        try
        {
            using var db = NewDb();
            await step(db);
            return true;
        }
        catch (Exception e) when (PoolRounds.IsSwallowableWriteError(e))
        {
            LogKey("msg.log.err.run_pool_state_step.01", item.Id,
                ("track", Tag(item)), ("step", what), ("error_type", e.GetType().Name));
            return false;
        }
    }

    private void LogKey(string key, string? itemId, params (string Name, object Value)[] args)
    {
        var values = ConsoleText.Args(args);
        // Passes the rendered text together with the key and its values, so a consumer can render
        // the message again.
        _report(new EngineEvent("Log", ConsoleText.Render(key, values), itemId, null, null, key, values, null, null));
    }

    private static (string Key, IReadOnlyDictionary<string, object> Args) Text(string key, params (string Name, object Value)[] args) =>
        (key, ConsoleText.Args(args));

    private void Changed()
    {
        // Reports the change and wakes one waiter on `_wake`.
        _report(new EngineEvent("Queue", null, null, null, null, null, null, null, null));
        _wake.Release();
    }

    internal static (string Key, (string Name, object Value)[] Args) SearchStartLine(string tag, TimeSpan duration, int rejected, string? replacesPrefix)
    {
        // The key depends on whether anything was rejected and on the replaced prefix. Null means
        // nothing is replaced, "Z" gets its own variant, and any other prefix uses the generic
        // replacing key. For example, rejected 2 with prefix "Z" gives the
        // skipping-rejected-replacing-kept key.
        var key = (rejected > 0, replacesPrefix) switch
        {
            (false, null) => "msg.log.search.start",
            (false, "Z") => "msg.log.search.start_replacing_kept",
            (false, _) => "msg.log.search.start_replacing",
            (true, null) => "msg.log.search.start_skipping_rejected",
            (true, "Z") => "msg.log.search.start_skipping_rejected_replacing_kept",
            (true, _) => "msg.log.search.start_skipping_rejected_replacing",
        };
        return (key, new (string Name, object Value)[]
        {
            ("track", tag),
            ("duration", duration.ToString(@"mm\:ss")),
            ("rejected", rejected),
        });
    }

    internal static (string Key, (string Name, object Value)[] Args) TransferFailedLine(string tag, int peerFailures, int counter, int max, bool inState) =>
        (inState ? "msg.log.download.transfer_failed_in_state" : "msg.log.download.transfer_failed",
            new (string Name, object Value)[]
            {
                ("track", tag),
                ("peer_failures", peerFailures),
                ("counter", counter),
                ("max", max),
            });

    internal static (string Key, (string Name, object Value)[] Args) SessionFinishedLine(string session, int downloaded, int notFound, int skipped, bool cancelled) =>
        (cancelled ? "msg.log.session_finished_partly_cancelled" : "msg.log.session_finished",
            new (string Name, object Value)[]
            {
                ("session", session),
                ("downloaded", downloaded),
                ("not_found", notFound),
                ("skipped", skipped),
            });

    /// <summary>
    /// Returns a new context on every call, and the caller must dispose it. The connection is
    /// configured before the context is handed out.
    /// </summary>
    private DownloaderDbContext NewDb()
    {
        var db = new DownloaderDbContext(_databasePath);
        db.ConfigureConnection();
        return db;
    }

    private async Task PersistQueueEntryAsync(Item item, long sessionId, int position, CancellationToken ct)
    {
        try
        {
            using var db = NewDb();
            var entry = new QueueEntry
            {
                SessionId = sessionId,
                Position = position,
                SpotifyId = item.Track.SpotifyId,
                Title = item.Track.Title,
                Artist = item.Track.PrimaryArtist,
                DurationMs = (int)item.Track.Duration.TotalMilliseconds,
                SourcePlaylistName = item.Track.SourcePlaylistName,
                SourcePlaylistUrl = item.Track.SourcePlaylistUrl,
                AddedAtUtc = item.AddedAtUtc,
            };
            db.QueueEntries.Add(entry);
            await db.SaveChangesAsync(ct);
            // The id is read only after saving, because the database generates it. On any failure
            // `QueueEntryId` stays null, and the item is then skipped by heartbeats, position sync
            // and claim release, since all of them filter on `HasValue`.
            item.QueueEntryId = entry.Id;
        }
        catch (Exception e)
        {
            LogKey("msg.log.err.persist_queue_entry.01", null,
                ("primary_artist", item.Track.PrimaryArtist), ("title", item.Track.Title), ("detail", e.Message));
        }
    }

    private async Task ReleaseQueueClaimsAsync()
    {
        List<long> ids;
        lock (_lock)
        {
            // Collects the entry ids of every item, final or not, while the lock is held.
            ids = _items
                .Where(i => i.QueueEntryId.HasValue)
                .Select(i => i.QueueEntryId!.Value)
                .ToList();
        }

        try
        {
            using var db = NewDb();
            // Runs one set-based UPDATE without loading entities. Because `&&` binds tighter than
            // `||`, it clears rows claimed by this instance and unclaimed rows of items it still
            // holds, and leaves rows claimed by another instance untouched.
            await db.QueueEntries
                .Where(e => e.ClaimedBy == _claimedBy || e.ClaimedBy == null && ids.Contains(e.Id))
                .ExecuteUpdateAsync(setters =>
                {
                    setters.SetProperty(e => e.ClaimedBy, (string?)null);
                    setters.SetProperty(e => e.HeartbeatUtc, (DateTimeOffset?)null);
                }, CancellationToken.None);
        }
        catch (Exception e)
        {
            LogKey("msg.log.err.refresh_heartbeats_if_due.01", null, ("detail", e.Message));
        }
    }

    private async Task DeleteQueueEntryAsync(long queueEntryId)
    {
        try
        {
            using var db = NewDb();
            var entry = await db.QueueEntries.FindAsync(queueEntryId);
            // An entry that is already gone makes the delete a no-op.
            if (entry != null)
            {
                db.QueueEntries.Remove(entry);
                await db.SaveChangesAsync();
            }
        }
        catch (Exception e)
        {
            LogKey("msg.log.err.delete_queue_entry.01", null, ("queue_entry_id", queueEntryId), ("detail", e.Message));
        }
    }

    private async Task SyncQueueEntryPositionsAsync()
    {
        List<(long Id, int Position)> positions;
        lock (_lock)
        {
            // Each position is the index in the full list, taken before filtering. For example,
            // items [A with id 5, B with no id, C with id 9] give 5→0 and 9→2.
            positions = _items
                .Select((i, index) => (QueueEntryId: i.QueueEntryId, Position: index))
                .Where(p => p.QueueEntryId.HasValue)
                .Select(p => (p.QueueEntryId!.Value, p.Position))
                .ToList();
        }
        if (positions.Count == 0)
            return;

        try
        {
            using var db = NewDb();
            foreach (var (id, position) in positions)
            {
                // Rows missing from the database are skipped. All changes are written in one save
                // at the end.
                var entry = await db.QueueEntries.FindAsync(id);
                if (entry != null)
                    entry.Position = position;
            }
            await db.SaveChangesAsync();
        }
        catch (Exception e)
        {
            LogKey("msg.log.err.sync_queue_entry_positions.01", null, ("detail", e.Message));
        }
    }

    private async Task RefreshHeartbeatsIfDueAsync()
    {
        var now = DateTimeOffset.UtcNow;
        // Throttles refreshes to one every 15 seconds. For example, a call 10 seconds after the
        // last refresh returns at once.
        if (now - _lastHeartbeatAt < TimeSpan.FromSeconds(HeartbeatIntervalSeconds))
            return;
        // The time is stamped before the database work, so a failed write still waits a full
        // interval before the next try.
        _lastHeartbeatAt = now;

        List<long> ids;
        lock (_lock)
        {
            // Only items that are not yet final and have a stored entry receive heartbeats.
            ids = _items
                .Where(i => i.QueueEntryId.HasValue && !i.State.IsFinal())
                .Select(i => i.QueueEntryId!.Value)
                .ToList();
        }
        if (ids.Count == 0)
            return;

        try
        {
            using var db = NewDb();
            var entries = await db.QueueEntries.Where(e => ids.Contains(e.Id)).ToListAsync();
            foreach (var entry in entries)
                entry.HeartbeatUtc = now;
            await db.SaveChangesAsync();
        }
        catch (Exception e)
        {
            LogKey("msg.log.err.refresh_heartbeats_if_due.01", null, ("detail", e.Message));
        }
    }
}
