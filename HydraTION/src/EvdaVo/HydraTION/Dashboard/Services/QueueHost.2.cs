using System.Threading.Channels;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Snapshot silnika kolejki — do SSE kolejki.
/// </summary>
public sealed record QueueSnapshot(
    string Status,                       // Idle | Running
    int Parallelism,
    bool AutoMetadata,                   // metadane od razu czy MetadataQueue
    int Pending,
    int Active,
    int Done,
    IReadOnlyList<QueueItemSnapshot> Items,
    IReadOnlyList<string> Log,
    string? Error,
    long LogTotalAppended);             // #7: LogTotalAppended = kursor SSE — monotoniczny licznik

/// <summary>
/// Pośrednik kolejki pobierań, żyjący dłużej niż strona. <c>QueueHost</c> tworzy
/// <see cref="DownloadQueueEngine"/> leniwie, przy pierwszym użyciu, i trzyma go aż do zamykania.
/// Zdarzenia silnika trafiają do wspólnego logu i są rozsyłane subskrybentom jako <see cref="QueueSnapshot"/>.
/// </summary>
public sealed class QueueHost
{
    private CredentialsStore Credentials { get; }
    private string QuarantineRoot { get; }
    private Func<MetadataJob, CancellationToken, Task<string?>> MetadataFetcher { get; }
    private string? DatabasePath { get; }
    private Func<QualityFilter, ISoulseekDownloadService>? SoulseekFactory { get; }
    private SearchLimits? Limits { get; }
    private ISearchTelemetry? SearchTelemetry { get; }
    private Func<string, bool>? AllowUnit { get; }

    public QueueHost(CredentialsStore credentials, string quarantineRoot,
        Func<MetadataJob, CancellationToken, Task<string?>> metadataFetcher,
        string? databasePath = null,
        Func<QualityFilter, ISoulseekDownloadService>? soulseekFactory = null,
        SearchLimits? searchLimits = null,
        ISearchTelemetry? searchTelemetry = null,
        Func<string, bool>? allowUnit = null)
    {
        Credentials = credentials;
        QuarantineRoot = quarantineRoot;
        MetadataFetcher = metadataFetcher;
        DatabasePath = databasePath;
        SoulseekFactory = soulseekFactory;
        Limits = searchLimits;
        SearchTelemetry = searchTelemetry;
        AllowUnit = allowUnit;
    }

    private readonly Lock _lock = new();
    private readonly List<string> _log = [];
    private long _logTotalAppended;
    private readonly List<Channel<QueueSnapshot>> _subscribers = [];
    private DownloadQueueEngine? _engine;
    private string? _error;
    private int _parallelism = 3;
    private bool _autoMetadata = true;
    private bool _constructing;
    private bool _shuttingDown;           // #7: ShutdownEngineAsync ustawia — nowe zlecenia → wyjątek
    private const int ShutdownGraceSeconds = 5;
    private const int MaxLogLines = 3000;

    /// <summary>Silnik istnieje i jeszcze coś liczy (kolejka albo obrób) — żeby Ustawienia mogły ostrzec
    /// przed zmianą danych logowania (silnik bierze je w konstruktorze).</summary>
    public bool IsActive => _engine is { IsIdle: false };

    private DownloadQueueEngine Engine
    {
        get
        {
            lock (_lock)
            {
                if (_engine is not null) return _engine;
                if (_shuttingDown)                                     // #7 EtapD: nie tworzymy nowego silnika podczas zamykania
                    throw new InvalidOperationException("Trwa zamykanie — nowe zlecenia nie są przyjmowane.");
                if (_constructing)                                     // reentrancja: Log/Snapshot wywołane w trakcie konstruktora silnika
                    throw new InvalidOperationException("Silnik jest właśnie konstruowany (wznowienie kolejki w toku) — spróbuj ponownie za chwilę.");
                var credentials = Credentials.Current
                    ?? throw new InvalidOperationException("Brak danych logowania. Uzupełnij Spotify i Soulseek w Ustawieniach.");
                // The flag is set before the engine constructor runs because the constructor may
                // call Handle. That reaches Snapshot and EngineOrNull on the same thread, and Lock
                // is reentrant, so without the flag a second engine would be built inside the
                // first.
                _constructing = true;
                try
                {
                    _engine = new DownloadQueueEngine(
                        credentials, QuarantineRoot, Handle,
                        soulseekFactory: SoulseekFactory, readPlaylistAsync: null, metadataFetcher: MetadataFetcher,
                        databasePath: DatabasePath, searchLimits: Limits, searchTelemetry: SearchTelemetry, allowUnit: AllowUnit)
                    { Parallelism = _parallelism, AutoMetadata = _autoMetadata };
                }
                finally { _constructing = false; }
                return _engine;
            }
        }
    }

    /// <summary>
    /// Silnik budowany leniwie bez wyjątku — błąd konstrukcji trafia do <c>_error</c> i do logu kolejki.
    /// Zwraca <c>null</c> przy braku danych logowania, przy zamykaniu i w trakcie konstrukcji;
    /// <see cref="Snapshot"/> traktuje to jak "nie ma silnika".
    /// </summary>
    private DownloadQueueEngine? EngineOrNull
    {
        get
        {
            DownloadQueueEngine? engine;
            Exception? failure = null;
            lock (_lock)
            {
                if (_engine is not null) return _engine;
                if (_shuttingDown) return null;
                // Returning null here lets a log or broadcast raised during construction report
                // "no engine" instead of throwing the way Engine.get does.
                if (_constructing) return null;        // reentrancja (jak w Engine.get): Log/Snapshot w trakcie konstruktora nie budują drugiego obiektu
                var credentials = Credentials.Current;   // credentials == null → nie ma silnika (Engine rzuca tę samą wiadomość)
                if (credentials is null) return null;
                _constructing = true;
                try
                {
                    _engine = new DownloadQueueEngine(
                        credentials, QuarantineRoot, Handle,
                        soulseekFactory: SoulseekFactory, readPlaylistAsync: null, metadataFetcher: MetadataFetcher,
                        databasePath: DatabasePath, searchLimits: Limits, searchTelemetry: SearchTelemetry, allowUnit: AllowUnit)
                    { Parallelism = _parallelism, AutoMetadata = _autoMetadata };
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                finally { _constructing = false; }
                // The engine is read while the lock is still held. The error is logged after the
                // lock is released because AppendLog takes the lock again.
                engine = _engine;
            }
            // A failed construction leaves _engine null, so the next call tries again and logs the
            // failure again.
            if (failure is not null)
            {
                _error = failure.GetBaseException().Message;
                AppendLog("Błąd: " + _error);
            }
            return engine;
        }
    }

    public async Task<EnqueueResult> EnqueueAsync(DownloadRequest request, CancellationToken ct)
    {
        // The error is cleared first, so a snapshot taken during a successful enqueue no longer
        // shows the previous failure.
        _error = null;
        try
        {
            var result = await Engine.EnqueuePlaylistAsync(request, ct);
            // Parallelism is read back from the engine after the enqueue, so the host's value
            // follows whatever the engine now holds.
            _parallelism = Engine.Parallelism;
            return result;
        }
        catch (Exception ex)
        {
            _error = ex.GetBaseException().Message;
            AppendLog("Błąd: " + _error);
            Broadcast();
            throw;
        }
    }

    public int EnqueueMetadata(IEnumerable<MetadataJob> jobs)
    {
        _error = null;
        try { return Engine.EnqueueMetadata(jobs); }
        catch (Exception ex)
        {
            _error = ex.GetBaseException().Message;
            AppendLog("Błąd: " + _error);
            Broadcast();
            throw;
        }
    }

    public void SetParallelism(int n)
    {
        // Values outside 1–8 are clamped rather than rejected, so 0 becomes 1 and 20 becomes 8.
        // The value is kept even without an engine and applied when one is built.
        _parallelism = Math.Clamp(n, 1, 8);
        if (_engine is { } engine) engine.Parallelism = _parallelism;
        Broadcast();
    }

    public void SetAutoMetadata(bool on)
    {
        _autoMetadata = on;
        if (_engine is not null) _engine.AutoMetadata = on;
        Broadcast();
    }

    /// <summary>
    /// Queue edits never need credentials. Without an engine they report false or do nothing, but
    /// they may still build one as a side effect.
    /// </summary>
    public bool Cancel(string id) => EngineOrNull?.Cancel(id) ?? false;
    public bool MoveToTop(string id) => EngineOrNull?.MoveToTop(id) ?? false;
    public bool Move(string id, int position) => EngineOrNull?.Move(id, position) ?? false;
    public bool Remove(string id) => EngineOrNull?.Remove(id) ?? false;
    public void CancelAll() => EngineOrNull?.CancelAll();

    // ── #7 EtapD: zamykanie ────────────

    /// <summary>Czy silnik jest już zbudowany — sprawdzane bez budowania go.</summary>
    public bool HasEngine { get { lock (_lock) return _engine is not null; } }

    /// <summary>Stop silnika przy zamykaniu: odbiera silnik hostowi, zakłada <c>_shuttingDown</c>
    /// (nowe <c>Enqueue</c>/<c>Metadata</c> → wyjątek; <see cref="EngineOrNull"/> nie tworzy nowego),
    /// a na <see cref="DownloadQueueEngine.DisposeAsync"/> czeka najwyżej <see cref="ShutdownGraceSeconds"/> s.
    /// Gdy silnika nie ma w pamięci — natychmiast gotowe.
    /// </summary>
    public async Task ShutdownEngineAsync()
    {
        DownloadQueueEngine? engine;
        lock (_lock)
        {
            // The engine is detached and shutdown is flagged in one locked step. After that,
            // Engine.get and EngineOrNull can no longer return or rebuild it.
            engine = _engine;
            _engine = null;
            _shuttingDown = true;
        }
        if (engine is null) return;
        AppendLog("Zamykanie: anuluję pobrania w toku, żeby nie zostawić niedokończonych plików.");
        Broadcast();
        var disposeTask = engine.DisposeAsync().AsTask();
        // The delay only bounds the wait. When it wins, disposal keeps running in the background
        // and the method returns anyway.
        if (await Task.WhenAny(disposeTask, Task.Delay(TimeSpan.FromSeconds(ShutdownGraceSeconds))) != disposeTask)
            AppendLog($"Zamykanie: silnik nie zakończył się w {ShutdownGraceSeconds} s — kończę mimo to (proces i tak gaśnie).");
    }

    public void ClearFinished() => EngineOrNull?.ClearFinished();

    public QueueSnapshot Snapshot()
    {
        var engine = EngineOrNull;
        // Engine data is gathered outside the host lock, and only the host's own fields are copied
        // under it, so the log list is a separate copy.
        var items = engine?.Snapshot() ?? [];
        var (pending, active, done) = engine?.Counts() ?? (0, 0, 0);
        lock (_lock)
            return new QueueSnapshot(pending + active > 0 ? "Running" : "Idle",
                _parallelism, _autoMetadata, pending, active, done, items, [.. _log], _error, _logTotalAppended);
    }

    public ChannelReader<QueueSnapshot> Subscribe(out Action unsubscribe)
    {
        var channel = Channel.CreateBounded<QueueSnapshot>(
            new BoundedChannelOptions(4) { FullMode = BoundedChannelFullMode.DropOldest });   // żółw dostaje ostatni stan, nie zaległość
        lock (_lock) _subscribers.Add(channel);
        // The first snapshot is written after registration, so a Broadcast racing with Subscribe
        // can only add a newer state, never skip one.
        channel.Writer.TryWrite(Snapshot());
        // Removal happens under the lock before completing the writer, so Broadcast takes no new
        // copy containing this channel; TryWrite on an already completed channel just returns
        // false.
        unsubscribe = () => { lock (_lock) _subscribers.Remove(channel); channel.Writer.TryComplete(); };
        return channel.Reader;
    }

    /// <summary>Wpis do wspólnego logu kolejki, od razu rozsyłany subskrybentom.</summary>
    public void Log(string message)
    {
        AppendLog(message);
        Broadcast();
    }

    private void Handle(EngineEvent e)
    {
        // Only Log events that carry a message reach the log, but every event triggers a
        // broadcast.
        if (e.Kind == "Log" && e.Message is not null) AppendLog(e.Message);
        Broadcast();
    }

    private void AppendLog(string message)
    {
        lock (_lock)
        {
            // A multi-line message becomes several timestamped entries, and blank lines are
            // skipped, so an empty message adds nothing and leaves the counter unchanged.
            foreach (var line in message.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                _log.Add($"{DateTime.Now:HH:mm:ss}  {line}");
                // The counter grows per stored line and is never trimmed, so it stays monotonic
                // even after old lines are dropped. With 3000 kept lines and 3500 appended, the
                // counter is 3500 and the oldest kept line is number 501.
                _logTotalAppended++;
            }
            // This trims only after the whole message is added, so one long message can push out
            // lines that arrived earlier.
            if (_log.Count > MaxLogLines)
                _log.RemoveRange(0, _log.Count - MaxLogLines);
        }
    }

    private void Broadcast()
    {
        var snapshot = Snapshot();
        Channel<QueueSnapshot>[] targets;
        // Subscribers are copied under the lock and written outside it, so an unsubscribe during
        // the loop cannot break the enumeration.
        lock (_lock) targets = _subscribers.ToArray();
        foreach (var c in targets) c.Writer.TryWrite(snapshot);
    }
}
