/*
 * Keeps a per-process error journal under <dataRoot>/.music/errors. Record turns an exception into
 * an ErrorOccurrence, deduplicates it per type-and-location key within a 60-second window, and
 * enriches it from the known-error catalog. It then decides whether to show it as a modal, appends
 * JSON lines to a capped log and pushes it to live subscribers. Heartbeat, called periodically by
 * the host, closes expired windows, writes aggregate network-noise and rate-limit rows, saves a
 * heartbeat snapshot and may rotate the log; session.state plus that snapshot let the next start
 * report an abrupt end as a post-mortem. Only the process holding the exclusive instance.lock
 * opens files, and shared collections are guarded by one lock while peer-noise counters use
 * interlocked operations.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using EvdaVo.HydraTION.KnownErrors;
namespace EvdaVo.HydraTION.Dashboard.Services;
public sealed class ErrorJournal : IDisposable
{
    private readonly string _dir;
    /// <summary>
    /// Injectable clock, defaulting to UtcNow; every window, silence and rate decision reads it.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    private readonly KnownErrorCatalog _catalog;
    private FileStream? _log;
    /// <summary>
    /// All of these, and _log too, stay null when instance.lock is held elsewhere; each writer then
    /// returns early, so a second process writes nothing to disk.
    /// </summary>
    private readonly FileStream? _firstSeen, _heartbeat, _state, _instanceLock;
    /// <summary>
    /// True only for the process that opened instance.lock with FileShare.None.
    /// </summary>
    public bool OwnsDataRoot => _instanceLock != null;
    /// <summary>
    /// Hard cap checked in WriteRow: a row that would push the log past 10 MiB is dropped and
    /// counted in _droppedOverCap.
    /// </summary>
    public const long MaxLogBytes = 10L * 1024 * 1024;
    public const long MaxFirstSeenBytes = 2L * 1024 * 1024;
    /// <summary>
    /// At most 60 full occurrence rows per sliding DedupWindow; the excess is only counted in
    /// _overRateLimit.
    /// </summary>
    public const int MaxFullRowsPerWindow = 60;
    public static readonly TimeSpan DedupWindow = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan DismissSilence = TimeSpan.FromMinutes(30);
    public const int MaxModalsPerMinute = 1;
    /// <summary>
    /// Truncate appends an ellipsis, so a capped text ends up one character longer than these
    /// limits.
    /// </summary>
    private const int MaxMessageChars = 4000, MaxStackChars = 16000, MaxPending = 20, MaxRecent = 50, MaxUserDescription = 2000, MaxLocationChars = 300;
    public static readonly string[] UserKinds = { "blokuje-calkowicie", "blokuje-funkcje", "nic-nie-blokuje" };
    private readonly Lock _lock = new();
    private readonly List<ErrorOccurrence> _recent = new();
    private readonly List<ErrorOccurrence> _pending = new();
    /// <summary>
    /// Dedup windows keyed by exception full type name, '|' and truncated location: the
    /// representative occurrence, when the window opened, and hits so far.
    /// </summary>
    private readonly Dictionary<string, (ErrorOccurrence Occurrence, DateTimeOffset First, int Count)> _windows = new();
    private readonly Dictionary<string, ServiceState> _services = new();
    /// <summary>
    /// Dismissal time per key; within DismissSilence it suppresses modals for that key.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _dismissedKeys = new();
    /// <summary>
    /// Times of recent rate-limited modals, pruned to the last minute by DecideModal.
    /// </summary>
    private readonly Queue<DateTimeOffset> _modalTimes = new();
    private readonly List<Channel<string>> _subscribers = new();
    private readonly HashSet<string> _firstSeenKeys = new();
    private readonly Queue<DateTimeOffset> _fullRows = new();
    private long _overRateLimit;
    public string LogPath => Path.Combine(_dir, "occurrences.jsonl");
    private string RotatedLogPath => Path.Combine(_dir, "occurrences.1.jsonl");
    private string FirstSeenPath => Path.Combine(_dir, "first-seen.jsonl");
    private string HeartbeatPath => Path.Combine(_dir, "heartbeat.json");
    private string StatePath => Path.Combine(_dir, "session.state");
    public string DataRoot { get; }
    /// <summary>
    /// Optional host hooks: Queue is passed to SystemSnapshot.Capture in Build, and
    /// PeerRejectedTotal is a running total sampled by FlushPeerNoise.
    /// </summary>
    public QueueHost? Queue { get; set; }
    public Func<long>? PeerRejectedTotal { get; set; }
    public ErrorJournal(string dataRoot, Func<DateTimeOffset>? clock = null, KnownErrorCatalog? catalog = null, Func<Stream?>? catalogJson = null)
    {
        DataRoot = dataRoot;
        Exception? catalogError = null;
        // A catalog passed in skips loading; otherwise the JSON source, embedded by default, is
        // loaded and any load failure lands in catalogError, reported at the end of the
        // constructor.
        _catalog = catalog ?? KnownErrorCatalog.LoadOrEmpty(catalogJson ?? KnownErrorCatalog.OpenEmbedded, ref catalogError);
        _now = clock ?? (() => DateTimeOffset.UtcNow);
        _dir = Path.Combine(dataRoot, ".music", "errors");
        Directory.CreateDirectory(_dir);
        ErrorOccurrence? postMortem = null;
        // FileShare.None makes the lock exclusive: a second process gets IOException and runs
        // without files.
        try { _instanceLock = new FileStream(Path.Combine(_dir, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { _instanceLock = null; }
        if (_instanceLock != null)
        {
            // Must run before WriteState("pracuje") below, which overwrites the marker this reads
            // from the previous session.
            postMortem = DetectPostMortem();
            LoadFirstSeenKeys();
            // Log and first-seen files are opened for append with FileShare.ReadWrite, so other
            // readers can open them while this process writes.
            _log = new FileStream(LogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            _firstSeen = new FileStream(FirstSeenPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            _heartbeat = new FileStream(HeartbeatPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            _state = new FileStream(StatePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            WriteState("pracuje");
        }
        SystemSnapshot.Warm(dataRoot);
        Exception warmup;
        // Warm-up: an exception is thrown and caught so it carries a stack trace, then pushed
        // through Build, catalog matching, peer-noise classification and the serializer for every
        // row shape; all results are discarded.
        try { throw new InvalidOperationException("rozgrzewka"); } catch (InvalidOperationException e) { warmup = e; }
        var built = Build(warmup, "rozgrzewka", "wyjatek");
        _ = _catalog.Match(warmup, "rozgrzewka");
        _ = _catalog.Match(new IOException("rozgrzewka", 24), "rozgrzewka");
        _ = JsonSerializer.SerializeToUtf8Bytes(new { type = "wystapienie", item = built }, Json);
        _ = JsonSerializer.SerializeToUtf8Bytes(new { type = "pierwsze-wystapienie", k = "k", item = built }, Json);
        _ = JsonSerializer.SerializeToUtf8Bytes(new { type = "pominiete-limit-minutowy", n = 1L, at = _now() }, Json);
        _ = JsonSerializer.SerializeToUtf8Bytes(new { type = "licznik", key = "k", id = "x", count = 2, firstUtc = _now(), lastUtc = _now() }, Json);
        _ = JsonSerializer.SerializeToUtf8Bytes(new { type = "opis-uzytkownika", id = "x", kind = "r", description = "o", atUtc = _now() }, Json);
        _ = JsonSerializer.SerializeToUtf8Bytes(new { type = "szum-sieci", minute = 1L, rejectedByPeerGateMinute = 1L, byKind = new Dictionary<string, long> { ["x"] = 1 }, startUtc = _now(), endUtc = _now() }, Json);
        _ = PeerNetworkNoise.IsNoise(new AggregateException(new TimeoutException("rozgrzewka")));
        // The only warm-up line that keeps state: the first peer-noise minute starts now.
        _peerNoiseMinuteStart = _now();
        _ = JsonSerializer.SerializeToUtf8Bytes(new HeartbeatFile(SystemSnapshot.Capture(dataRoot), Array.Empty<string>()), Json);
        _ = JsonSerializer.Serialize(built, Json);
        // The post-mortem is added once the log is open, bypassing dedup, catalog and modal logic.
        if (postMortem != null) Remember(postMortem);
        // A broken catalog is reported as an ordinary occurrence once the journal is ready.
        if (catalogError != null) Record(new InvalidOperationException("Katalog znanych błędów jest uszkodzony i został wyłączony do czasu poprawki: " + catalogError.Message, catalogError), "katalog znanych błędów (known-errors.json)", "wyjatek");
    }
    public ErrorOccurrence? Record(Exception exception, string location, string kind = "wyjatek", string? feature = null)
    {
        // _inHandler is thread-static: a nested Record on the same thread returns null instead of
        // recursing, and finally clears the flag even on failure.
        if (_inHandler) return null;
        _inHandler = true;
        try
        {
            var now = _now();
            location = Truncate(location, MaxLocationChars);
            // Same string shape that KeyOf rebuilds from a stored occurrence, so dismissals and
            // windows share keys.
            var key = exception.GetType().FullName + "|" + location;
            ErrorOccurrence occurrence;
            lock (_lock)
            {
                // A repeat within 60 s of the window's first hit only bumps Count; hits at 0 s, 10
                // s and 30 s give one logged row and a window count of 3.
                if (_windows.TryGetValue(key, out var window) && now - window.First < DedupWindow)
                {
                    var count = window.Count + 1;
                    // Takes the listed copy first so a user description or a dismissal made since
                    // the first hit survives the update.
                    var current = _pending.Find(o => o.Id == window.Occurrence.Id) ?? _recent.Find(o => o.Id == window.Occurrence.Id) ?? window.Occurrence;
                    // A repeat never raises a new modal; it stays modal only if it already was and
                    // the key has not been dismissed in the last 30 minutes.
                    occurrence = current with { Count = count, Modal = current.Modal && !IsSilenced(key, now) };
                    _windows[key] = (occurrence, window.First, count);
                    Replace(occurrence);
                }
                else
                {
                    // When lookup failed, window is default with a null Occurrence, so only an
                    // expired window is flushed; a hit at 70 s after three earlier ones logs a
                    // count of 3, then opens a new window.
                    if (window.Occurrence != null) FlushWindow(key, window);
                    occurrence = Build(exception, location, kind) with { Feature = feature };
                    // Catalog matching applies only to plain exceptions; other kinds keep their
                    // own kind.
                    KnownErrorEntry? known = kind == "wyjatek" ? _catalog.Match(exception, location) : null;
                    if (known != null) occurrence = occurrence with
                    {
                        Kind = known.Blocking ? "rozpoznany-blokujacy" : "rozpoznany", Code = known.Code, Title = known.Title,
                        Knowledge = known.Knowledge, FixText = known.LastKnownFix?.Text, FixRef = known.LastKnownFix?.Ref,
                        BlockedFeatures = known.BlockedFeatures,
                    };
                    // Decided after catalog enrichment so a blocking known error can force a modal
                    // through DecideModal.
                    occurrence = occurrence with { Modal = DecideModal(key, now, occurrence.Kind) };
                    _windows[key] = (occurrence, now, 1);
                    AddToLists(occurrence);
                    // Add is true only for a key seen neither in this session nor in
                    // first-seen.jsonl at startup, so each key is written there once.
                    if (_firstSeenKeys.Add(key))
                        WriteFirstSeen(new { type = "pierwsze-wystapienie", k = key, item = occurrence });
                    while (_fullRows.Count > 0 && now - _fullRows.Peek() >= DedupWindow) _fullRows.Dequeue();
                    if (_fullRows.Count < MaxFullRowsPerWindow)
                    {
                        _fullRows.Enqueue(now);
                        WriteRow(new { type = "wystapienie", item = occurrence });
                    }
                    else _overRateLimit++;
                }
            }
            // Published outside the lock; Publish takes its own short lock only to copy the
            // subscriber list.
            Publish(occurrence);
            return occurrence;
        }
        catch { return null; }
        finally { _inHandler = false; }
    }
    public ErrorOccurrence? Observe(Exception exception, string location)
    {
        // Records only exceptions the catalog recognises and returns null for everything else;
        // Record runs the match again itself.
        try { return _catalog.Match(exception, location) == null ? null : Record(exception, location); }
        catch { return null; }
    }
    public long PeerNoiseTotal => Interlocked.Read(ref _peerNoiseTotal);
    public long PeerNoiseTimeouts => Interlocked.Read(ref _peerNoiseTimeouts);
    /// <summary>
    /// FlushPeerNoise swaps the per-minute counter to zero; the total only grows.
    /// </summary>
    private long _peerNoiseTotal, _peerNoiseMinute, _peerNoiseLastMinute;
    private DateTimeOffset _peerNoiseMinuteStart;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> _peerNoiseKinds = new();
    private long _droppedOverCap;
    private long _peerRejectedAtMinuteStart;
    private long _peerNoiseTimeouts;
    /// <summary>
    /// Counts without taking _lock. Only exceptions PeerNetworkNoise classifies as noise are
    /// counted, and this method never turns them into occurrences; it returns whether the exception
    /// was counted.
    /// </summary>
    public bool CountPeerNoise(Exception exception)
    {
        try
        {
            if (!PeerNetworkNoise.IsNoise(exception)) return false;
            Interlocked.Increment(ref _peerNoiseTotal);
            Interlocked.Increment(ref _peerNoiseMinute);
            var kind = PeerNetworkNoise.KindOf(exception);
            if (kind == nameof(TimeoutException)) Interlocked.Increment(ref _peerNoiseTimeouts);
            _peerNoiseKinds.AddOrUpdate(kind, 1, (_, n) => n + 1);
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// Runs from Heartbeat under the lock and does nothing until a full minute has passed since the
    /// last flush, so more frequent heartbeats just let counts accumulate.
    /// </summary>
    private void FlushPeerNoise(DateTimeOffset now)
    {
        if (now - _peerNoiseMinuteStart < TimeSpan.FromMinutes(1)) return;
        var n = Interlocked.Exchange(ref _peerNoiseMinute, 0);
        var kinds = new Dictionary<string, long>();
        // Drains kinds one key at a time with TryRemove; an increment landing after its key is
        // removed starts a fresh count for the next minute.
        foreach (var k in _peerNoiseKinds.Keys)
            if (_peerNoiseKinds.TryRemove(k, out var v)) kinds[k] = v;
        Interlocked.Exchange(ref _peerNoiseLastMinute, n);
        long rejected = 0;
        try
        {
            var total = PeerRejectedTotal?.Invoke() ?? 0;
            // Rejections are a delta of the external running total: 120 now against 100 at the
            // last flush gives 20. Math.Max keeps a reset total from going negative, and the first
            // flush counts from zero.
            rejected = Math.Max(0, total - _peerRejectedAtMinuteStart);
            _peerRejectedAtMinuteStart = total;
        }
        catch { }
        // Quiet minutes write no row, but the minute start still advances.
        if (n > 0 || rejected > 0) WriteRow(new { type = "szum-sieci", minute = n, rejectedByPeerGateMinute = rejected, byKind = kinds, startUtc = _peerNoiseMinuteStart, endUtc = now });
        _peerNoiseMinuteStart = now;
    }
    private const int MaxInnerDetails = 12, MaxInnerStackChars = 4000, MaxInnerMessageChars = 500;
    public void Heartbeat(SystemSample sample, IReadOnlyList<string> lastLog)
    {
        try
        {
            lock (_lock)
            {
                var now = _now();
                FlushPeerNoise(now);
                // ToList snapshots the expired entries so they can be removed while iterating.
                foreach (var (key, window) in _windows.Where(w => now - w.Value.First >= DedupWindow).ToList())
                {
                    FlushWindow(key, window);
                    _windows.Remove(key);
                }
                // The count of rows skipped by the rate limit is written once, then reset.
                if (_overRateLimit > 0) { WriteRow(new { type = "pominiete-limit-minutowy", n = _overRateLimit, at = now }); _overRateLimit = 0; }
                if (_heartbeat != null)
                {
                    // The heartbeat file is rewritten in place with scrubbed log lines and flushed
                    // to disk, so DetectPostMortem in the next session can read the last state
                    // after an abrupt end.
                    var file = new HeartbeatFile(sample, [.. lastLog.Select(l => ScrubHome(l) ?? "")]);
                    var bytes = JsonSerializer.SerializeToUtf8Bytes(file, Json);
                    _heartbeat.SetLength(0); _heartbeat.Position = 0; _heartbeat.Write(bytes);
                    _heartbeat.Flush(flushToDisk: true);
                }
                // Rotation needs a log over 9 MiB and a fresh descriptor sample below 90% of the
                // limit, checked without division: with a limit of 1024, 900 open gives 9000 <
                // 9216 and rotates, while 930 open gives 9300 and waits. Without descriptor counts
                // the log never rotates and rows past 10 MiB are dropped.
                if (_log != null && _log.Length > 9 * 1024 * 1024
                    && sample.OpenFileDescriptors is { } open
                    && !sample.FileDescriptorsFromLastSample
                    && sample.FileDescriptorLimit is { } max
                    && (ulong)(open * 10L) < max * 9UL)
                    Rotate();
            }
        }
        catch { }
    }
    /// <summary>
    /// Any state other than "pracuje" tells the next session that the shutdown was orderly.
    /// </summary>
    public void MarkStopping() => WriteState("zamykanie");
    public void MarkStopped() => WriteState("zamknieta");
    public ErrorOccurrence? Find(string id)
    {
        // Looks in pending before recent; an item that has aged out of both lists is not found.
        lock (_lock) return _pending.Find(o => o.Id == id) ?? _recent.Find(o => o.Id == id);
    }
    public bool SaveUserInput(string id, string? kind, string? description)
    {
        // A null kind is accepted and clears the choice; any other value must be one of UserKinds.
        if (kind != null && !UserKinds.Contains(kind)) return false;
        description = description?.Trim();
        // Trimmed first, then capped at 2000 characters; an empty result is stored as null in
        // memory, while the log row keeps the trimmed text.
        if (description?.Length > MaxUserDescription) description = description[..MaxUserDescription];
        lock (_lock)
        {
            // Returns false once the id has aged out of both lists, even if it was logged earlier.
            var occurrence = _recent.Concat(_pending).FirstOrDefault(o => o.Id == id);
            if (occurrence == null) return false;
            Replace(occurrence with { UserKind = kind, UserDescription = string.IsNullOrEmpty(description) ? null : description });
            WriteRow(new { type = "opis-uzytkownika", id, kind, description, atUtc = _now() });
        }
        return true;
    }
    public bool Dismiss(string id)
    {
        lock (_lock)
        {
            var o = _pending.Find(x => x.Id == id) ?? _recent.Find(x => x.Id == id);
            // The dismissal time is stored for the key even when the item is no longer pending,
            // silencing further modals for that type and location for 30 minutes.
            if (o != null) _dismissedKeys[KeyOf(o)] = _now();
            // Returns true only if the item was still pending; the recent copy is then marked
            // non-modal.
            if (o != null && _pending.Remove(o))
            {
                Replace(o with { Modal = false });
                return true;
            }
        }
        return false;
    }
    private static string KeyOf(ErrorOccurrence o) => o.ExceptionType + "|" + o.Location;
    private bool IsSilenced(string key, DateTimeOffset now) => _dismissedKeys.TryGetValue(key, out var t) && now - t < DismissSilence;
    /// <summary>
    /// Order matters: a dismissal silences even blocking kinds, which otherwise bypass the limit
    /// without using a slot. All other kinds get at most one modal per sliding minute, so a modal
    /// at 12:00:00 blocks one at 12:00:30 but allows one at 12:01:00.
    /// </summary>
    private bool DecideModal(string key, DateTimeOffset now, string kind)
    {
        if (IsSilenced(key, now)) return false;
        if (kind is "usluga-wylaczona" or "rozpoznany-blokujacy")
            return true;
        while (_modalTimes.Count > 0 && now - _modalTimes.Peek() >= TimeSpan.FromMinutes(1)) _modalTimes.Dequeue();
        if (_modalTimes.Count >= MaxModalsPerMinute) return false;
        _modalTimes.Enqueue(now);
        return true;
    }
    public void ReportService(ServiceState state)
    {
        // The latest report per service name replaces the previous one.
        lock (_lock) _services[state.Name] = state;
    }
    public ErrorJournalView View()
    {
        lock (_lock) return new(_pending.ToArray(), _recent.ToArray(), _services.Values.ToArray(), SystemSnapshot.DetectEnvironment(), SystemSnapshot.CanRestart, (int)DismissSilence.TotalMinutes, Interlocked.Read(ref _peerNoiseTotal), Interlocked.Read(ref _peerNoiseLastMinute));
    }
    public ChannelReader<string> Subscribe(out Action unsubscribe)
    {
        // Each subscriber gets a 16-item buffer; when it is full the oldest JSON is dropped, so
        // Publish never blocks on a slow reader.
        var channel = Channel.CreateBounded<string>(new BoundedChannelOptions(16) { FullMode = BoundedChannelFullMode.DropOldest });
        lock (_lock) _subscribers.Add(channel);
        // Removes the channel under the lock, then completes it so the reader's loop ends.
        unsubscribe = () =>
        {
            lock (_lock) _subscribers.Remove(channel);
            channel.Writer.TryComplete();
        };
        return channel.Reader;
    }
    public void Dispose()
    {
        lock (_lock)
        {
            // Open windows are flushed so repeat counts are kept; FlushWindow writes only windows
            // with more than one hit.
            foreach (var (key, window) in _windows) FlushWindow(key, window);
            _windows.Clear();
            // _log is set to null so later WriteRow calls return early.
            _log?.Dispose(); _firstSeen?.Dispose(); _heartbeat?.Dispose(); _state?.Dispose(); _instanceLock?.Dispose(); _log = null;
        }
    }
    private ErrorOccurrence Build(Exception ex, string location, string kind)
    {
        var inner = new List<string>();
        // Follows only the InnerException chain and keeps at most five "type: message" lines;
        // AggregateException siblings appear in InnerDetailsOf.
        for (var i = ex.InnerException; i != null && inner.Count < 5; i = i.InnerException) inner.Add(i.GetType().FullName + ": " + Truncate(ScrubHome(i.Message), MaxInnerMessageChars));
        // The id is the first 12 hex characters of a new GUID.
        return new ErrorOccurrence(Guid.NewGuid().ToString("N")[..12], kind, _now(), Truncate(location, MaxLocationChars),
            ex.GetType().FullName, Truncate(ScrubHome(ex.Message), MaxMessageChars), Truncate(ScrubHome(ex.StackTrace), MaxStackChars),
            ex.Source, ex.HResult, inner, SystemSnapshot.Capture(DataRoot, Queue)) with { InnerDetails = InnerDetailsOf(ex) };
    }
    /// <summary>
    /// Walks the exception tree breadth-first, excluding the root, and stops at 12 entries; a
    /// failure midway returns whatever was collected.
    /// </summary>
    internal static IReadOnlyList<InnerExceptionDetail> InnerDetailsOf(Exception ex)
    {
        var list = new List<InnerExceptionDetail>();
        try
        {
            var queue = new Queue<Exception>();
            Expand(queue, ex);
            while (queue.Count > 0 && list.Count < MaxInnerDetails)
            {
                var current = queue.Dequeue();
                var site = current.TargetSite; string? method = site == null ? null : (site.DeclaringType?.FullName + "." + site.Name);
                list.Add(new(current.GetType().FullName ?? current.GetType().Name,
                    Truncate(ScrubHome(current.Message), MaxInnerMessageChars), method,
                    current.StackTrace == null ? null : Truncate(ScrubHome(current.StackTrace), MaxInnerStackChars)));
                Expand(queue, current);
            }
        }
        catch { }
        return list;
    }
    internal static void Expand(Queue<Exception> q, Exception parent)
    {
        // An AggregateException contributes all its children; any other exception contributes only
        // its single inner exception.
        if (parent is AggregateException ae) { foreach (var e in ae.InnerExceptions) q.Enqueue(e); }
        else if (parent.InnerException is { } inner) q.Enqueue(inner);
    }
    /// <summary>
    /// Null becomes an empty string, and longer text keeps max characters plus an ellipsis: with
    /// max 3, abcdef becomes abc….
    /// </summary>
    private static string? Truncate(string? s, int max) => s == null ? "" : s.Length > max ? s[..max] + "…" : s;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private sealed record HeartbeatFile(SystemSample? Sample, IReadOnlyList<string>? LastLog);
    [ThreadStatic] private static bool _inHandler;
    /// <summary>
    /// Reads HOME, falling back to the user profile folder; values of one character or less, such
    /// as "/", are ignored, and a trailing slash is trimmed.
    /// </summary>
    private static readonly string? Home = new Func<string?>(() => { var h = Environment.GetEnvironmentVariable("HOME"); var p = h != null && h.Length > 1 ? h : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); return p != null && p.Length > 1 ? p.TrimEnd('/') : null; })();
    private static readonly string Login = Environment.UserName;
    /// <summary>
    /// A null prefix yields (?!), which never matches. The lookahead needs a slash, the end of the
    /// text or a character outside word, dot and hyphen after the prefix, so /home/u is not
    /// rewritten inside /home/u2.
    /// </summary>
    private static Regex PathRegex(string? prefix) => new(prefix == null ? "(?!)" : Regex.Escape(prefix) + "(?=/|$|[^\\w.-])", RegexOptions.CultureInvariant);
    private static readonly Regex HomePath = PathRegex(Home), UsersLogin = PathRegex(Login.Length > 0 ? "/Users/" + Login : null), HomeLogin = PathRegex(Login.Length > 0 ? "/home/" + Login : null);
    private static readonly Regex Ipv4 = new(@"(?<!\w)(?<!\d\.)(?<!ersion[ =])(?<!\bv)(?<!Runtime )(?:\d{1,3}\.){3}\d{1,3}(?::\d{1,5})?(?!\w|\.\w)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches loosely, including brackets, a zone index and a port; the replacer below decides
    /// what is really an address.
    /// </summary>
    private static readonly Regex Ipv6Candidate = new(@"\[?[0-9A-Fa-f]{0,4}(?::[0-9A-Fa-f]{0,4}){2,7}(?:%\w+)?\]?(?::\d{1,5})?", RegexOptions.CultureInvariant);
    internal static string? ScrubHome(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // The home prefix goes first, so a home under /home/<login> becomes ~ rather than the
        // login placeholder.
        text = HomePath.Replace(text, "~");
        text = UsersLogin.Replace(text, "/Users/<login>");
        text = HomeLogin.Replace(text, "/home/<login>");
        text = Ipv4.Replace(text, m => System.Net.IPAddress.TryParse(m.Value.Split(':')[0], out var ip) && !System.Net.IPAddress.IsLoopback(ip) ? "<ip>" : m.Value);
        text = Ipv6Candidate.Replace(text, m =>
        {
            var raw = m.Value.Trim('[', ']');
            // With a closing bracket, the address is taken between the first character and that
            // bracket, which drops any trailing port.
            var end = m.Value.IndexOf(']'); if (end >= 0) raw = m.Value.Substring(1, end - 1);
            // The text must contain a colon and parse as a non-loopback IPv6 address, so ::1
            // stays.
            return raw.Contains(':') && System.Net.IPAddress.TryParse(raw, out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && !System.Net.IPAddress.IsLoopback(ip) ? "<ip>" : m.Value;
        });
        return text;
    }
    private ErrorOccurrence? DetectPostMortem()
    {
        try
        {
            // Only "pracuje", written at startup, means the previous session never reached
            // MarkStopping or MarkStopped; a missing file or any other state means no post-mortem.
            if (!File.Exists(StatePath) || File.ReadAllText(StatePath).Trim() != "pracuje") return null;
            var sample = default(SystemSample); IReadOnlyList<string>? lastLog = null;
            // The heartbeat is optional; without its sample, the occurrence time falls back to the
            // state file's last write time.
            if (File.Exists(HeartbeatPath) && new FileInfo(HeartbeatPath).Length > 0)
            {
                var hb = JsonSerializer.Deserialize<HeartbeatFile>(File.ReadAllBytes(HeartbeatPath), Json);
                sample = hb?.Sample;
                lastLog = hb?.LastLog?.Select(l => ScrubHome(l) ?? "").ToList();
            }
            return new ErrorOccurrence(Guid.NewGuid().ToString("N")[..12], "post-mortem", sample?.AtUtc ?? File.GetLastWriteTimeUtc(StatePath),
                "proces aplikacji", null, "Poprzednia sesja aplikacji zakończyła się nagle, bez normalnego zamknięcia. Poniżej ostatni stan zapisany przed jej końcem.", null, null, 0, [], sample, lastLog);
        }
        catch { return null; }
    }
    /// <summary>
    /// Used for the post-mortem: the item goes straight into the lists and the log, without dedup,
    /// catalog matching or publishing.
    /// </summary>
    private void Remember(ErrorOccurrence occurrence) { lock (_lock) { AddToLists(occurrence); WriteRow(new { type = "wystapienie", item = occurrence }); } }
    private void AddToLists(ErrorOccurrence o)
    {
        // Every item enters recent, capped at 50 with the oldest dropped; only modal items also
        // enter pending, capped at 20.
        _recent.Add(o);
        if (_recent.Count > MaxRecent) _recent.RemoveAt(0);
        if (!o.Modal) return;
        _pending.Add(o);
        if (_pending.Count > MaxPending) _pending.RemoveAt(0);
    }
    /// <summary>
    /// Swaps in the updated record by Id in whichever list still holds it; an absent id changes
    /// nothing.
    /// </summary>
    private void Replace(ErrorOccurrence o)
    {
        var r = _recent.FindIndex(x => x.Id == o.Id); if (r >= 0) _recent[r] = o;
        var p = _pending.FindIndex(x => x.Id == o.Id); if (p >= 0) _pending[p] = o;
    }
    private void FlushWindow(string key, (ErrorOccurrence Occurrence, DateTimeOffset First, int Count) window)
    {
        // A single hit writes nothing; repeats write a "licznik" row with the count and the span
        // up to now.
        if (window.Count > 1) WriteRow(new { type = "licznik", key, id = window.Occurrence.Id, count = window.Count, firstUtc = window.First, lastUtc = _now() });
    }
    private void WriteRow(object row)
    {
        if (_log == null) return;
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(row, Json);
            // Rows past the cap are dropped and counted; that count is written only after the next
            // Rotate.
            if (_log.Length + bytes.Length + 1 > MaxLogBytes) { _droppedOverCap++; return; }
            // Each row is one JSON line, flushed to disk so it survives an abrupt end.
            _log.Write(bytes); _log.WriteByte((byte)'\n'); _log.Flush(flushToDisk: true);
        }
        catch { }
    }
    private void Rotate()
    {
        // If the rename fails, the current stream stays in use; a successful move replaces any
        // previous occurrences.1.jsonl.
        try { File.Move(LogPath, RotatedLogPath, overwrite: true); }
        catch { return; }
        try
        {
            var fresh = new FileStream(LogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            // The streams are swapped and the old one closed before the dropped-row note is
            // written, so the note lands in the fresh file.
            var old = _log; _log = fresh; old?.Dispose();
            if (_droppedOverCap > 0) { WriteRow(new { type = "pominiete-ponad-limit", n = _droppedOverCap, at = _now() }); _droppedOverCap = 0; }
        }
        catch { }
    }
    private void WriteFirstSeen(object row)
    {
        if (_firstSeen == null) return;
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(row, Json);
            // Past 2 MiB, new keys are still marked seen in memory but not saved, so they count as
            // first-seen again next session.
            if (_firstSeen.Length + bytes.Length + 1 > MaxFirstSeenBytes) return;
            _firstSeen.Write(bytes); _firstSeen.WriteByte((byte)'\n'); _firstSeen.Flush(flushToDisk: true);
        }
        catch { }
    }
    private void LoadFirstSeenKeys()
    {
        try
        {
            if (!File.Exists(FirstSeenPath)) return;
            foreach (var line in File.ReadLines(FirstSeenPath))
                try
                {
                    using (var doc = JsonDocument.Parse(line))
                        if ((doc.RootElement.TryGetProperty("k", out var k) || doc.RootElement.TryGetProperty("klucz", out k)) && k.GetString() is { } s)
                            _firstSeenKeys.Add(s);
                }
                catch (JsonException) { }
        }
        catch { }
    }
    private void WriteState(string state)
    {
        // Replaces the whole file with the state word and flushes it to disk, so DetectPostMortem
        // sees it even after an abrupt end.
        try { if (_state == null) return; var bytes = Encoding.UTF8.GetBytes(state); _state.SetLength(0); _state.Position = 0; _state.Write(bytes); _state.Flush(flushToDisk: true); } catch { }
    }
    private void Publish(ErrorOccurrence o)
    {
        try
        {
            var json = JsonSerializer.Serialize(o, Json);
            // Copies the subscribers under the lock and writes outside it; TryWrite on a full
            // DropOldest channel discards the oldest item.
            Channel<string>[] subs; lock (_lock) subs = [.. _subscribers];
            foreach (var s in subs) s.Writer.TryWrite(json);
        }
        catch { }
    }
}
