/*
 * Keeps one download engine per process, built lazily from stored credentials, together with a
 * capped console log and a list of snapshot subscribers. Callers reach the engine through Engine,
 * which throws when it cannot build one, or EngineOrNull, which logs the failure and returns null.
 * Both build under the single lock, guarded by the constructing and shutting-down flags. The
 * engine reports back through Handle, whose lines land in the log with stable running ids and
 * optional occurrence links. Almost every change ends in Broadcast, which takes one Snapshot and
 * pushes it to each bounded subscriber channel. ShutdownEngineAsync detaches the engine, blocks
 * any rebuild for good and waits at most five seconds for disposal.
 */
#pragma warning disable IDE0050
using System.Collections.Concurrent;
using System.Threading.Channels;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;
using SpotifyAPI.Web.Http;

namespace EvdaVo.HydraTION.Dashboard.Services;

// Singleton owning the download engine and its console ring buffer, shared by the tray and web modes.
public sealed class QueueHost
{
    // The store, the quarantine root, and the metadata fetcher are deliberately not the finished engine:
    // reinstalling the identity bundle must replace the account without restarting the host (§25.8, §8.8).
    private CredentialsStore _credentials;
    /// <summary>
    /// Passed unchanged to every engine this host builds.
    /// </summary>
    private string _quarantineRoot;
    private Func<MetadataJob, CancellationToken, Task<string>> _metadataFetcher;
    private string? _databasePath;
    /// <summary>
    /// When null and no health tracker is set, the engine receives null as its Soulseek factory.
    /// </summary>
    private Func<QualityFilter, ISoulseekDownloadService>? _soulseekFactory;
    private SearchLimits? _searchLimits;
    private ISearchTelemetry? _searchTelemetry;
    private SpotifyDiagnostics? _spotifyDiagnostics;
    private IHTTPClient? _spotifyHttpClient;
    private Func<string, bool>? _isArchivedSession;
    private ServiceHealth? _health;
    /// <summary>
    /// These three values are stored as given; they are clamped only in BuildEngine, so
    /// out-of-range settings are kept here and corrected per engine.
    /// </summary>
    private int _transferFailureMax;
    private int _aliasThreshold;
    private int _aliasMaxPerTrack;
    /// <summary>
    /// Never null: the constructor throws ArgumentNullException when no gate is supplied, so every
    /// engine gets one.
    /// </summary>
    private readonly Func<string, bool> _requiredAllowUnit;
    /// <summary>
    /// AppendLog trims the oldest entries past this count, so after any append the log holds at
    /// most 3000 lines.
    /// </summary>
    private const int MaxLogLines = 3000;
    /// <summary>
    /// Guards the engine slot, the two build flags, the engine credentials, the log, the occurrence
    /// map and the subscriber list.
    /// </summary>
    private readonly Lock _lock = new();
    // Structured log (ADR-0023): each entry keeps its key and arguments next to the rendered text, so it can be
    // turned into text again against the active language.
    private readonly List<ConsoleEntry> _log = [];
    // Total entries ever appended. Clients carry entry ids between requests (the log and the clipboard, ADR-0023);
    // `_log` drops its head at the cap, so `_logTotalAppended - _log.Count + 1` is the id of `_log[0]` and
    // any id below that has been dropped. Recomputed from the two numbers rather than stored.
    private long _logTotalAppended;

    /// <summary>
    /// Broadcast copies this list under the lock and writes to the channels outside it.
    /// </summary>
    private readonly List<Channel<QueueSnapshot>> _subscribers = [];

    /// <summary>
    /// Null before the first build, and null again once shutdown has detached it.
    /// </summary>
    private DownloadQueueEngine? _engine;
    /// <summary>
    /// Text shown as the snapshot's error; each enqueue call clears it before trying, so a later
    /// success removes an older failure.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Defaults to 3 and stays within 1..8 through SetParallelism; copied into each new engine and
    /// read back after every playlist enqueue.
    /// </summary>
    private int _parallelism = 3;
    private bool _autoMetadata = true;
    /// <summary>
    /// BuildEngine runs while _lock is held, so other threads wait on the lock; this flag is what a
    /// re-entrant call on the building thread sees.
    /// </summary>
    private bool _constructing;
    // Set once shutdown begins and never cleared: after that neither Engine nor EngineOrNull builds a new engine,
    // so retry wording from draining jobs cannot bring up a fresh Soulseek client on the same account.
    private bool _shuttingDown;
    /// <summary>
    /// The credentials the current engine was built from; NotifyCredentialsChanged compares the
    /// store against them.
    /// </summary>
    private DownloaderCredentials? _engineCredentials;
    // One grace period for in-flight jobs to finish; then we leave them non-terminal (still `Running`) for resume
    // and exit the process. Do not cancel the shared Soulseek transport — it often will not release quickly.
    private const int ShutdownGraceSeconds = 5;

    // Finished-session links (ADR-0024) --------------------------------------------------------
    //
    // Correlates a log entry with the finished session it belongs to, so the console line can carry
    // "Download again" (ADR-0012) without reconstructing the link. Set by the host's error sink, which
    // is the one place that knows both the record and the failure (ADR-0024, ADR-0021).
    public const string OccurrenceIdKey = "hydration.occurrenceId";

    // Log entry id -> occurrence id, for the entries that carry one. Bounded to the number of log lines
    // still retained; pruning against the saved cursor happens in AppendLog.
    private readonly Dictionary<long, string> _logOccurrences = [];

    /// <summary>
    /// Only stores its arguments; no engine is built until Engine or EngineOrNull is first read.
    /// </summary>
    public QueueHost(CredentialsStore credentials, string quarantineRoot, Func<MetadataJob, CancellationToken, Task<string>> metadataFetcher, string? databasePath = null, Func<QualityFilter, ISoulseekDownloadService>? soulseekFactory = null, SearchLimits? searchLimits = null, ISearchTelemetry? searchTelemetry = null, Func<string, bool>? allowUnit = null, SpotifyDiagnostics? spotifyDiagnostics = null, IHTTPClient? spotifyHttpClient = null, Func<string, bool>? isArchivedSession = null, ServiceHealth? health = null, int transferFailureMax = 3, int aliasThreshold = 7, int aliasMaxPerTrack = 3)
    {
        _credentials = credentials;
        _quarantineRoot = quarantineRoot;
        _metadataFetcher = metadataFetcher;
        _databasePath = databasePath;
        _soulseekFactory = soulseekFactory;
        _searchLimits = searchLimits;
        _searchTelemetry = searchTelemetry;
        _spotifyDiagnostics = spotifyDiagnostics;
        _spotifyHttpClient = spotifyHttpClient;
        _isArchivedSession = isArchivedSession;
        _health = health;
        _transferFailureMax = transferFailureMax;
        _aliasThreshold = aliasThreshold;
        _aliasMaxPerTrack = aliasMaxPerTrack;
        _requiredAllowUnit = allowUnit
            ?? throw new ArgumentNullException(nameof(allowUnit),
                "QueueHost wymaga bramki subskrypcji (allowUnit).");
    }

    // True while jobs are unfinished (also false while the engine is being constructed).
    public bool IsActive => _engine is { } engine && !engine.IsIdle;

    // One engine, kept: most of what it holds (Soulseek session, Spotify token, quarantine index) is expensive to rebuild.
    private DownloadQueueEngine BuildEngine(DownloaderCredentials c)
    {
        // Recorded before the engine is constructed; NotifyCredentialsChanged reads it only while
        // _engine is set.
        _engineCredentials = c;
        // Labelled "engine", whereas playlist loads log the store's values as "store", so the two
        // can be told apart in diagnostics.
        _spotifyDiagnostics?.LogCredentials("engine", c.SpotifyClientId, c.SpotifyClientSecret);
        // Without a health tracker the configured factory goes to the engine as it is (also when there is none);
        // with one, every Soulseek service is wrapped so that it reports into it.
        Func<QualityFilter, ISoulseekDownloadService>? soulseekFactoryResolved = _soulseekFactory;
        // With a tracker, the base factory is the configured one or a default
        // SoulseekDownloadService with default limits and null telemetry. Each service it creates
        // is wrapped in ReportingSoulseekService.
        if (_health is { } health)
        {
            var inner = _soulseekFactory ?? (f => new SoulseekDownloadService(f, _searchLimits ?? SearchLimits.Default, _searchTelemetry ?? NullSearchTelemetry.Instance));
            soulseekFactoryResolved = f => new ReportingSoulseekService(inner(f), health);
        }
        // Parallelism and AutoMetadata come from the host's current settings. The Soulseek account
        // is read from the store each time the engine calls the delegate, and it throws the domain
        // error when the store has none.
        return new DownloadQueueEngine(
            credentials: c,
            quarantineRoot: _quarantineRoot,
            report: Handle,
            soulseekFactory: soulseekFactoryResolved,
            playlistLoader: LoadPlaylistAsync,
            metadataFetcher: _metadataFetcher,
            databasePath: _databasePath,
            searchLimits: _searchLimits,
            searchTelemetry: _searchTelemetry,
            allowUnit: _requiredAllowUnit,
            soulseekCredentials: () => _credentials.SoulseekCredentials
                ?? throw DomainError.Of<InvalidOperationException>(static m => new InvalidOperationException(m), "msg.err.soulseek_missing_for_download"),
            isArchivedSession: _isArchivedSession) { Parallelism = _parallelism, AutoMetadata = _autoMetadata, TransferFailureMax = PoolTransferStates.ClampMax(_transferFailureMax), AliasThreshold = AliasConfig.ClampThreshold(_aliasThreshold), AliasMaxPerTrack = PoolAliases.ClampMax(_aliasMaxPerTrack) };
    }

    /// <summary>
    /// Spotify credentials come from the store on every load rather than from the engine's copy, so
    /// a newly saved client applies to the next playlist. With none saved, it throws a domain
    /// error.
    /// </summary>
    private async Task<List<PlaylistTrack>> LoadPlaylistAsync(string url, CancellationToken ct)
    {
        (var clientId, var clientSecret) = (_credentials.SpotifyCredentials ?? throw DomainError.Of<InvalidOperationException>(static m => new InvalidOperationException(m), "msg.err.spotify_missing_for_playlist"));
        _spotifyDiagnostics?.LogCredentials("store", clientId, clientSecret);
        // The track load goes through the service health tracker, when there is one, like any other source job.
        return _health is null
            ? await LoadPlaylistCoreAsync(url, clientId, clientSecret, ct)
            : await _health.TrackSpotifyPlaylistAsync(
                () => LoadPlaylistCoreAsync(url, clientId, clientSecret, ct));
    }

    /// <summary>
    /// Creates a fresh SpotifyPlaylistService for each load with the given credentials, then
    /// fetches the playlist's tracks. The same cancellation token goes to both calls.
    /// </summary>
    private async Task<List<PlaylistTrack>> LoadPlaylistCoreAsync(string url, string clientId, string clientSecret, CancellationToken ct)
    {
        var playlist = await SpotifyPlaylistService.CreateAsync(
            clientId, clientSecret, ct, _spotifyDiagnostics, _spotifyHttpClient);
        return await playlist.GetTracksAsync(url, ct);
    }

    // Saving new credentials must not replace the running engine: cancelling what is being downloaded, not
    // restarting the process and not dropping the Soulseek account on a transient fault while a file is half
    // written (§8.8). The Soulseek account used by a running engine is built once — changing it takes effect
    // on the next engine, or when the connection transiently breaks. Spotify goes through the store, so new
    // playlists use the new client data immediately.
    public void NotifyCredentialsChanged()
    {
        var diagnostics = _spotifyDiagnostics;
        DownloaderCredentials? engineCreds;
        // Read under the lock; with no engine the result is null and nothing is compared.
        lock (_lock)
            engineCreds = _engine is null ? null : _engineCredentials;

        // Only logs: needs diagnostics, a built engine and engine credentials in the store, and
        // changes no state.
        if (diagnostics is not null && engineCreds is not null && _credentials.ForEngine is { } stored)
        {
            // A Spotify change is logged with fingerprints of the ids, never the raw values.
            if (stored.SpotifyClientId != engineCreds.SpotifyClientId
                || stored.SpotifyClientSecret != engineCreds.SpotifyClientSecret)
            {
                diagnostics.Log(
                    $"credentials_updated spotify_client_id_fp={SpotifyDiagnostics.Fingerprint(stored.SpotifyClientId)} previous_engine_client_id_fp={SpotifyDiagnostics.Fingerprint(engineCreds.SpotifyClientId)} applies_from=next_playlist_load");
            }

            // A Soulseek change is a warning, since the running connection keeps the old account.
            if (stored.SoulseekUsername != engineCreds.SoulseekUsername
                || stored.SoulseekPassword != engineCreds.SoulseekPassword)
            {
                diagnostics.Warn(
                    "credentials_changed_after_engine_built soulseek_changed=true note=\"the running Soulseek connection keeps the old account until it reconnects or the application restarts; a reconnect uses the new data\"");
            }
        }
    }

    // Built on first use under the lock; `_constructing` refuses a second build while BuildEngine runs.
    private DownloadQueueEngine Engine
    {
        get
        {
            lock (_lock)
            {
                // An engine that already exists is returned even if shutdown has begun.
                if (_engine is not null) return _engine;
                // After shutdown _engine is null, so every later read throws here.
                if (_shuttingDown)
                    throw DomainError.Of<InvalidOperationException>(static m => new InvalidOperationException(m), "msg.err.shutting_down");
                if (_constructing)
                    throw DomainError.Of<InvalidOperationException>(static m => new InvalidOperationException(m), "msg.err.engine_starting");
                // With no engine credentials stored, it throws the Soulseek-missing domain error.
                var creds = _credentials.ForEngine
                    ?? throw DomainError.Of<InvalidOperationException>(static m => new InvalidOperationException(m), "msg.err.soulseek_missing_for_download");
                // The finally clears the flag even when BuildEngine throws. That exception reaches
                // the caller and _engine stays null, so the next read tries again.
                _constructing = true;
                try { _engine = BuildEngine(creds); }
                finally { _constructing = false; }
                return _engine;
            }
        }
    }

    // For the poll loop and API handlers (snapshot/cancel): if the engine could not be built, do not crash and do not carry on quietly —
    // record the reason in the log and in Snapshot().Error, build it on the next call (e.g. after new credentials).
    private DownloadQueueEngine? EngineOrNull
    {
        // Follows Engine's steps but returns null wherever Engine would throw. Only a build
        // exception is captured, and it is reported after the lock is released.
        get
        {
            DownloadQueueEngine? engine;
            Exception? failure = null;
            lock (_lock)
            {
                if (_engine is not null) return _engine;
                if (_shuttingDown) return null;
                if (_constructing) return null;
                var creds = _credentials.ForEngine;
                if (creds is null) return null; // no credentials — nothing to run (⚙ in the UI)

                _constructing = true;
                try { _engine = BuildEngine(creds); }
                catch (Exception ex) { failure = ex; }
                finally { _constructing = false; }
                // Null when the build failed.
                engine = _engine;
            }

            // AppendLogKey takes the lock on its own, so the failure is recorded here outside the
            // locked block.
            if (failure is not null)
            {
                // The base exception's message is used, so a wrapping exception does not hide the
                // cause.
                _error = failure.GetBaseException().Message;
                AppendLogKey("msg.log.err.host.error", null, ("detail", _error));
            }

            return engine;
        }
    }

    // One playlist: parallelism is applied to the engine that was just used, so the running hydration picks it up.
    // The error goes into the snapshot AND the log — the button POST returns before the error surfaces, so without this the UI
    // would tell nothing but "It didn't start". The API handler translates exceptions into statuses (422/502/500).
    public async Task<EnqueueResult> EnqueueAsync(DownloadRequest request, CancellationToken ct)
    {
        // Cleared first, so a successful enqueue removes an earlier error from later snapshots.
        _error = null;
        try
        {
            // Engine may throw here too (no credentials, shutting down, already building), and
            // that also reaches the catch below.
            var result = await Engine.EnqueuePlaylistAsync(request, ct);
            // The host's copy follows whatever parallelism the engine now holds.
            _parallelism = Engine.Parallelism;
            return result;
        }
        catch (Exception ex)
        {
            // Unlike the console, this field is not snapshotted at read time, so it is rendered here against the
            // language active when the API call fails and reaches the client as that text (ADR-0023).
            var pack = UiPack?.Invoke();
            // With a pack, ApiError.Message renders the text. Without one, the raw base message is
            // used.
            _error = pack is not null ? ApiError.Message(ex, pack) : ex.GetBaseException().Message;
            LogError(ex, "kolejka: dodanie playlisty");
            // Subscribers see the error before it is rethrown; the bare throw keeps the original
            // stack for the API handler.
            Broadcast();
            throw;
        }
    }

    // Metadata repair for already-downloaded files, no network (ADR-0017). Same shape as
    // EnqueueAsync: the error goes to the log and the snapshot; the API handler translates
    // exceptions into statuses. Returns only the jobs taken by the engine.
    public int EnqueueMetadata(IEnumerable<MetadataJob> jobs)
    {
        _error = null;
        try
        {
            // The count of jobs the engine accepted.
            return Engine.EnqueueMetadata(jobs);
        }
        catch (Exception ex)
        {
            // Unlike EnqueueAsync, stores the raw base message without rendering it against a
            // pack.
            _error = ex.GetBaseException().Message;
            LogError(ex, "kolejka: dodanie metadanych");
            Broadcast();
            throw;
        }
    }

    /// <summary>
    /// Clamped, e.g. 0 becomes 1, 12 becomes 8 and 4 stays 4. It works with no engine too; the
    /// stored value is used when one is built.
    /// </summary>
    public void SetParallelism(int n)
    {
        _parallelism = Math.Clamp(n, 1, 8);
        if (_engine is { } engine) engine.Parallelism = _parallelism; // the running queue takes the new limit
        Broadcast();
    }

    // Metadata tagging is a queue setting, like Parallelism: kept here and pushed to the engine when there is one,
    // so the console switch never pays the engine construction cost.
    public bool AutoMetadata => _autoMetadata;

    /// <summary>
    /// Stored even with no engine and copied into the next one built.
    /// </summary>
    public void SetAutoMetadata(bool on)
    {
        _autoMetadata = on;
        if (_engine is not null) _engine.AutoMetadata = on;
        Broadcast();
    }

    /// <summary>
    /// These four queue edits may build the engine through EngineOrNull. They return false when no
    /// engine can be had, and otherwise return the engine's answer.
    /// </summary>
    public bool Cancel(string id) =>
        EngineOrNull?.Cancel(id) ?? false;

    public bool MoveToTop(string id) =>
        EngineOrNull?.MoveToTop(id) ?? false;

    public bool Move(string id, int position) =>
        EngineOrNull?.Move(id, position) ?? false;

    public bool Remove(string id) =>
        EngineOrNull?.Remove(id) ?? false;

    // The job runs against the running engine's pool hold; none is built just for this —
    // with no engine the action gets an empty hold.
    public Task<T> WithPoolHoldAsync<T>(string sessionDirectory, Func<DownloadQueueEngine.PoolHold, Task<T>> action)
    {
        // The engine is read under the lock, but the action runs outside it.
        DownloadQueueEngine? engine;
        lock (_lock) engine = _engine;
        // With no engine, the action gets a fresh empty hold.
        return engine is null
            ? action(new DownloadQueueEngine.PoolHold())
            : engine.WithPoolHoldAsync(sessionDirectory, action);
    }

    // Every queued/running item, in one shot.
    public void CancelAll() => EngineOrNull?.CancelAll();

    // Consulted on a disk-write failure only; returns the occurrence id the log line is linked to, or null.
    public Func<DiskWriteFailure, string?>? OnDiskWriteFailure { get; set; }

    public bool HasDiskWriteHook => OnDiskWriteFailure is not null;

    /// <summary>
    /// Broadcasts only when the engine reports that something resumed.
    /// </summary>
    public bool Resume()
    {
        var ok = EngineOrNull?.Resume() ?? false;
        if (ok) Broadcast();
        return ok;
    }

    public bool HasEngine
    {
        get
        {
            lock (_lock) return _engine is not null;
        }
    }

    // Host teardown (manual close and SIGINT): (1) interrupt Spotify playlist loads and in-flight downloads, (2) give workers
    // one grace period to finish naturally, (3) stop waiting — processors that are still up stay non-terminal (still Running)
    // for the next launch's resume, and the process exits without waiting on the Soulseek transport (often the dominant delay).
    // The engine is detached first so nothing enqueues or snapshots into a disposing engine; API handlers that were already
    // in flight may still see ObjectDisposedException from a batch insert racing the final save, which is honest (503).
    // Still serves /api/queue and the web UI while the grace period runs.
    public async Task ShutdownEngineAsync()
    {
        // Detaching and setting the flag happen in one locked step. The flag is set even when no
        // engine exists, so nothing can be built afterwards.
        DownloadQueueEngine? e;
        lock (_lock)
        {
            e = _engine;
            _engine = null;
            _shuttingDown = true;
        }
        // Without an engine there is nothing to wait for, and no shutdown line is logged.
        if (e is null) return;
        // Because the flag is already set, this broadcast's snapshot finds no engine and reports
        // Idle with no items.
        AppendLogKey("msg.log.host.shutdown_cancelling");
        Broadcast();

        // Work that can finish within the grace period finishes; work that cannot is left non-terminal so the
        // next launch's resume picks it up.
        var dispose = e.DisposeAsync().AsTask();
        // When the delay wins, only a timeout line is logged; disposal keeps running and the
        // method returns.
        if (await Task.WhenAny(dispose, Task.Delay(TimeSpan.FromSeconds(ShutdownGraceSeconds))) != dispose)
        {
            AppendLogKey("msg.log.host.shutdown_timeout", null, ("seconds", ShutdownGraceSeconds));
        }
    }

    public void ClearFinished() =>
        EngineOrNull?.ClearFinished();

    // The pack is process-level too, like UiStore: the per-job messages are turned into text at snapshot time
    // against the language that answered the request, not the one that was active when the job ran.
    public Func<I18nPack>? UiPack { get; set; }

    // Localized only when there is something to localize and a pack to use -> polish is zero overhead.
    private IReadOnlyList<QueueItemSnapshot> Localized(IReadOnlyList<QueueItemSnapshot> items)
    {
        // The input list itself is returned when there is no pack or no item carries a message
        // key.
        if (UiPack is null || !items.Any(static i => i.MessageKey is not null)) return items;
        return Localize(items, UiPack());
    }

    // Render(), so an unknown key surfaces in the log and metrics exactly as for the console (ADR-0023).
    public static IReadOnlyList<QueueItemSnapshot> Localize(
        IReadOnlyList<QueueItemSnapshot> items, I18nPack pack)
    {
        if (pack.Language == "pl") return items; // stored already in Polish
        List<QueueItemSnapshot> result = [];
        // Items without a key are kept as they are. The rest are copied with Message rendered from
        // the key and args, in the original order.
        result.AddRange(items.Select(i => i.MessageKey is null
            ? i
            : i with { Message = Translator.Render(pack, i.MessageKey, i.MessageArgs) }));
        return result;
    }

    /// <summary>
    /// Engine data is read outside the lock; the host's own state is read inside it.
    /// </summary>
    public QueueSnapshot Snapshot()
    {
        var e = EngineOrNull;
        var items = Localized(e?.Snapshot() ?? Array.Empty<QueueItemSnapshot>());
        // With no engine, all counts are zero.
        var (pending, active, done, failed) = e?.Counts() ?? (0, 0, 0, 0);
        var pause = e?.PauseState(); // THE single source (ADR-0005)
        lock (_lock)
        {
            // For example, 0 pending and 2 active gives Running, while a queue that is all done or
            // failed reports Idle.
            var status = pending + active > 0 ? "Running" : "Idle";
            List<string> legacyLines = [];
            // Each entry becomes local-time "HH:mm:ss  text" through LegacyLine.
            legacyLines.AddRange(_log.Select(LegacyLine));
            // The occurrence map and the entries are copied, so later appends do not change a
            // snapshot already handed out; the map is null when empty.
            return new(status, _parallelism, _autoMetadata, pending, active, done, failed,
                items, legacyLines,
                _error, _logTotalAppended, pause,
                _logOccurrences.Count == 0 ? null : new Dictionary<long, string>(_logOccurrences), _log.ToArray());
        }
    }

    // Taking only the newest change is what the channel is for: a slow subscriber must not queue up thousands
    // of snapshots, and the next one supersedes whatever it missed.
    public ChannelReader<QueueSnapshot> Subscribe(out Action unsubscribe)
    {
        // Capacity 4 with DropOldest means a fifth unread write discards the oldest, so TryWrite
        // never blocks the broadcaster.
        var ch = Channel.CreateBounded<QueueSnapshot>(
            new BoundedChannelOptions(4) { FullMode = BoundedChannelFullMode.DropOldest });
        // Registered before the first write, so broadcasts from this point on reach the new
        // channel.
        lock (_lock) _subscribers.Add(ch);
        ch.Writer.TryWrite(Snapshot()); // a fresh client does not have to wait for the first real change
        // Removing the channel stops broadcasts to it; completing the writer ends the reader's
        // enumeration.
        unsubscribe = () =>
        {
            lock (_lock) _subscribers.Remove(ch);
            ch.Writer.TryComplete();
        };
        return ch.Reader;
    }

    public void Log(string message)
    {
        AppendLog(message);
        Broadcast(); // SSE: new lines appear immediately, not only on an explicit status click
    }

    // The console is written from an I18nPack-less context (job processors, Soulseek transports): the log gets the
    // key, snapshots are localized against the active pack at read time, and every line is predictable (ADR-0023).
    public void LogKey(string key, params (string Name, object? Value)[] args)
    {
        // The line is rendered through AppendLogKey and stored with its key; no occurrence link is
        // attached.
        AppendLogKey(key, null, args);
        Broadcast();
    }

    // A line the host already composed that has to carry a link (the zero-byte rejection, §25.14). No key.
    public void LogLinked(string message, string occurrenceId)
    {
        // The line is stored with no key, only its text, plus the occurrence link.
        AppendLog(message, occurrenceId);
        Broadcast();
    }

    // The session id behind a finished error, read where it is backed by a finished record.
    // Most exceptions that reach the log are not about one (a failed search, a file that will not write), so
    // the query is evaluated only at finished-session sites.
    public static string? OccurrenceIdFor(Exception ex, Func<string?> record)
    {
        // The record delegate is called only when the exception carries no link key at all.
        if (!ex.Data.Contains(OccurrenceIdKey)) return record();
        // A null, empty or non-String value means no link: never a crash when reading the log (ADR-0024 §5).
        return ex.Data[OccurrenceIdKey] is string id && id.Length > 0 ? id : null;
    }

    // The host's last-resort diagnostic: registered once at host startup (ADR-0021). Returns the report id that
    // was sent, so the log entry can show it; null when the exception was predictable (nothing worth grouping).
    public Func<Exception, string, string?>? OnUnexpectedError { get; set; }

    // A failure the host did not plan for: the console gets the same message as before, plus the id returned
    // by the diagnostic, when there is one.
    internal void LogError(Exception ex, string location)
    {
        string? occurrenceId = null;
        // Both type tests also match subclasses, e.g. ObjectDisposedException and
        // TaskCanceledException, so none of these is reported.
        if (ex is not InvalidOperationException and not OperationCanceledException
            && OnUnexpectedError is { } report)
        {
            try
            {
                occurrenceId = report(ex, location);
                // A null report id is stored as "", which OccurrenceIdFor reads as no link.
                // Because the key is then present, its record fallback is not used.
                ex.Data[OccurrenceIdKey] = occurrenceId ?? "";
            }
            catch
            {
                // A diagnostic that throws must not become the error of the operation that was being diagnosed (ADR-0021 §5).
            }
        }
        // Logged whether or not reporting ran or succeeded; the link is attached only for a
        // non-null id.
        AppendLogKey("msg.log.err.host.error", occurrenceId, ("detail", ex.GetBaseException().Message));
    }

    /// <summary>
    /// One event can add up to two lines, a "Log" message and a LogLine, and always broadcasts
    /// once.
    /// </summary>
    internal void Handle(EngineEvent e)
    {
        if (e.Kind is "Log" && e.Message is not null)
            AppendLog(e.Message, null, e.MessageKey, e.MessageArgs, e.At);
        // Runs before the line is appended, so the line carries the occurrence id the hook returned.
        var failedAt = RaiseDiskWrite(e);
        if (e.LogLine is not null)
            AppendLog(e.LogLine, failedAt, e.LogLineKey, e.LogLineArgs, e.At);
        Broadcast();
    }

    // The decision lives here because the host is the only place that knows the session id (ADR-0024) — the
    // engine only ever sees a session directory. `null` when no hook is set, so the engine's line stays as written.
    internal string? RaiseDiskWrite(EngineEvent e)
    {
        // Null for events that carry no disk failure.
        if (e.Disk is not { } failure) return null;
        try { return OnDiskWriteFailure?.Invoke(failure); }
        catch
        {
            // A hook that throws must not take the event handler down with it (ADR-0021).
            return null;
        }
    }

    private void AppendLogKey(string key, string? occurrenceId = null, params (string Name, object? Value)[] args)
    {
        // The arguments become a name-to-value map that is stored with the key, so the line can be
        // rendered again later.
        var values = ConsoleText.Args(args);
        AppendLog(ConsoleText.Render(key, values), occurrenceId, key, values);
    }

    // Human hours in the local zone, not UTC + Z. This is an operator log display, not a BI export contract.
    private static string LegacyLine(ConsoleEntry e) =>
        LegacyLine(e, TimeZoneInfo.Local);

    /// <summary>
    /// For example, an entry at 12:00:05 UTC shown in a UTC+2 zone reads "14:00:05  text".
    /// </summary>
    internal static string LegacyLine(ConsoleEntry e, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(e.At, zone).ToString("HH:mm:ss") + "  " + e.Text;

    private void AppendLog(string message, string? occurrenceId = null,
        string? key = null, IReadOnlyDictionary<string, object?>? args = null, DateTimeOffset? at = null)
    {
        lock (_lock)
        {
            // A multi-line message becomes one entry per line, each with its own id but the same
            // time, key, args and link. Empty lines are dropped, so a message of only newlines
            // adds nothing.
            foreach (var line in message.Split(['\n'], StringSplitOptions.RemoveEmptyEntries))
            {
                _log.Add(new(at ?? DateTimeOffset.UtcNow, key, args, line));
                _logTotalAppended++;
                // Ids are the running total after the increment, so the first entry ever is id 1.
                if (occurrenceId is not null) _logOccurrences[_logTotalAppended] = occurrenceId;
            }
            // For example, 3002 entries lose the oldest 2. With 3005 appended in total, ids 1 to 5
            // are gone and their links are pruned below.
            if (_log.Count > MaxLogLines) _log.RemoveRange(0, _log.Count - MaxLogLines);
            // Ids up to `_logTotalAppended - _log.Count` are gone after the trim, and a link must not outlive its entry.
            if (_logOccurrences.Count > 0)
                foreach (var dropped in _logOccurrences.Keys.Where(k => k <= _logTotalAppended - _log.Count).ToArray())
                    _logOccurrences.Remove(dropped);
        }
    }

    private void Broadcast()
    {
        // Snapshot takes the lock itself, so it is called here before the lock is taken.
        var snap = Snapshot(); // one per broadcast, not per recipient holding the lock
        Channel<QueueSnapshot>[] subscribers;
        // Copied under the lock so subscribing or unsubscribing during the writes is unaffected. A
        // write to a completed channel just returns false.
        lock (_lock) subscribers = [.. _subscribers];
        foreach (var ch in subscribers) ch.Writer.TryWrite(snap);
    }
}
