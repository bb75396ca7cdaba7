/*
 * Collects exceptions into in-memory lists, a JSON Lines log and a first-seen file under
 * dataRoot/.music/errors, plus a session state file and a heartbeat file that show whether the
 * previous run ended abruptly. Record builds an occurrence and folds repeats of one dedup key
 * within DedupWindow into a counter. It also enriches the occurrence from the known-error catalog,
 * decides whether it pops up, writes a row and publishes JSON to subscriber channels. Heartbeat
 * must be called periodically: it closes expired windows, writes the per-minute peer-noise and
 * rate-limit summaries, rewrites heartbeat.json and rotates the log. Lists, windows and streams
 * are guarded by _lock, while peer-noise counters are updated lock-free with Interlocked. Only the
 * instance that takes instance.lock opens any file, so a second instance keeps its state in memory
 * only.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;

using EvdaVo.HydraTION.KnownErrors;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Dziennik wyjątków. Wszystko lokalnie, nic nie jest wysyłane nigdzie.
/// </summary>
public sealed class ErrorJournal : IDisposable
{
    /// <summary>
    /// Hard cap on occurrences.jsonl: WriteRow drops any row that would push the file past it and
    /// counts the drop in _droppedOverCap, which is reported after the next rotation.
    /// </summary>
    public const long MaxLogBytes = 10L * 1024 * 1024;
    /// <summary>
    /// Cap on first-seen.jsonl; WriteFirstSeen drops rows past it without counting them.
    /// </summary>
    public const long MaxFirstSeenBytes = 2L * 1024 * 1024;

    /// <summary>
    /// Powtórzenia tego samego błędu w oknie zwijają się w jeden wiersz z licznikiem.
    /// </summary>
    public static readonly TimeSpan DedupWindow = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Ile pełnych wierszy wolno pisać w obrębie DedupWindow. Powyżej rośnie licznik, nie dziennik.
    /// </summary>
    public const int MaxFullRowsPerWindow = 60;

    /// <summary>Po odrzuceniu okna ten sam błąd nie otwiera okna ponownie przez ten czas.</summary>
    public static readonly TimeSpan DismissSilence = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Enforced by DecideModal over a one-minute sliding window kept in _modalTimes; blocking kinds
    /// are exempt.
    /// </summary>
    public const int MaxModalsPerMinute = 1;

    /// <summary>
    /// Limits passed to Truncate, which appends one ellipsis character, so a cut value is one
    /// character longer than its limit.
    /// </summary>
    private const int MaxMessageChars = 4000;
    private const int MaxStackChars = 16000;
    /// <summary>
    /// _pending and _recent are FIFO lists: AddToLists removes the oldest entry once a list grows
    /// past these sizes.
    /// </summary>
    private const int MaxPending = 20;
    private const int MaxRecent = 50;
    private const int MaxUserDescription = 2000;
    private const int MaxLocationChars = 300;
    /// <summary>
    /// InnerDetailsOf stops after this many entries across the whole breadth-first walk, not per
    /// level.
    /// </summary>
    private const int MaxInnerDetails = 12;
    private const int MaxInnerStackChars = 4000;
    private const int MaxInnerMessageChars = 500;

    /// <summary>
    /// The only categories SaveUserInput accepts; any other non-null kind is refused.
    /// </summary>
    public static readonly string[] UserKinds =
    [
        "blokuje-calkowicie",
        "blokuje-funkcje",
        "nic-nie-blokuje",
    ];

    /// <summary>
    /// Web defaults give camelCase property names in every row, in the heartbeat file and in the
    /// published JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Per-thread recursion guard for Record: an exception raised while recording on the same
    /// thread returns null instead of re-entering; other threads are not held back by it.
    /// </summary>
    [ThreadStatic]
    private static bool _inHandler;

    private readonly string _dir;
    private readonly Func<DateTimeOffset> _now;
    private readonly KnownErrorCatalog _catalog;
    public static readonly IReadOnlySet<string> CriticalCodes = new HashSet<string>(StringComparer.Ordinal)
    {
        "HYD-007",
        "HYD-008",
    };
    /// <summary>
    /// First occurrence whose catalog code is in CriticalCodes; once set it is never replaced or
    /// cleared.
    /// </summary>
    private ErrorOccurrence? _critical;
    /// <summary>
    /// Null when another instance holds the lock or after Dispose; WriteRow then writes nothing.
    /// </summary>
    private FileStream? _log;
    private readonly FileStream? _firstSeen;
    /// <summary>
    /// Distinct errors skipped by the per-window row cap since the last Heartbeat, which writes and
    /// resets this count.
    /// </summary>
    private long _overRateLimit;
    private readonly FileStream? _heartbeat;
    private readonly FileStream? _state;
    private readonly FileStream? _instanceLock;
    /// <summary>
    /// Never reset. _peerNoiseMinute collects the running minute and is swapped to zero by
    /// FlushPeerNoise, which copies it into _peerNoiseLastMinute for View.
    /// </summary>
    private long _peerNoiseTotal;
    private long _peerNoiseMinute;
    private long _peerNoiseLastMinute;
    private DateTimeOffset _peerNoiseMinuteStart;
    /// <summary>
    /// Rows refused by the MaxLogBytes cap; reported and reset by Rotate.
    /// </summary>
    private long _droppedOverCap;
    private QueueHost? _queue;
    /// <summary>
    /// Last value read from PeerRejectedTotal, so each summary row holds only the increase within
    /// that minute.
    /// </summary>
    private long _peerRejectedAtMinuteStart;
    private long _peerNoiseTimeouts;
    private long _localSocketShortages;

    private readonly Lock _lock = new();
    private readonly List<ErrorOccurrence> _recent = new();
    private readonly List<ErrorOccurrence> _pending = new();
    /// <summary>
    /// Open dedup windows by key: the latest occurrence, the time the window opened and how many
    /// records it holds. Repeats do not move that time, so a window ends DedupWindow after its
    /// first occurrence.
    /// </summary>
    private readonly Dictionary<string, (ErrorOccurrence Occurrence, DateTimeOffset LastSeen, int Count)> _windows = new();
    private readonly Dictionary<string, ServiceState> _services = new();
    /// <summary>
    /// Time each key was dismissed; IsSilenced compares against it.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _dismissedKeys = new();
    private readonly Queue<DateTimeOffset> _modalTimes = new();
    private readonly List<Channel<string>> _subscribers = new();
    /// <summary>
    /// Keys already written to first-seen.jsonl, loaded at start, so a first-seen row is written
    /// once per key across sessions.
    /// </summary>
    private readonly HashSet<string> _firstSeenKeys = new();
    /// <summary>
    /// Times of full occurrence rows written within the last DedupWindow, oldest first, used as a
    /// sliding-window rate cap.
    /// </summary>
    private readonly Queue<DateTimeOffset> _fullRows = new();
    /// <summary>
    /// Noise count per kind for the running minute, drained into the summary row by FlushPeerNoise.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _peerNoiseKinds = new();

    public ErrorOccurrence? Critical
    {
        get { lock (_lock) { return _critical; } }
    }

    /// <summary>Czy ta instancja trzyma blokadę katalogu dziennika.</summary>
    public bool OwnsDataRoot => _instanceLock is not null;

    public string DataRoot { get; }

    /// <summary>
    /// Each non-null assignment attaches the value and this journal through DiskWriteJournalBridge;
    /// Build also passes the current value to SystemSnapshot.Capture.
    /// </summary>
    public QueueHost? Queue
    {
        get { return _queue; }
        set
        {
            _queue = value;
            if (value is not null)
            {
                DiskWriteJournalBridge.Attach(value, this);
            }
        }
    }

    /// <summary>
    /// Optional running total of rejected peers; FlushPeerNoise reads it and logs the difference
    /// since its previous read.
    /// </summary>
    public Func<long>? PeerRejectedTotal { get; set; }

    public string LogPath => Path.Combine(_dir, "occurrences.jsonl");

    /// <summary>
    /// Single backup: Rotate moves the live log here, overwriting any earlier backup.
    /// </summary>
    private string RotatedLogPath
    {
        get { return Path.Combine(_dir, "occurrences.1.jsonl"); }
    }

    private string FirstSeenPath => Path.Combine(_dir, "first-seen.jsonl");

    private string HeartbeatPath => Path.Combine(_dir, "heartbeat.json");

    private string StatePath => Path.Combine(_dir, "session.state");

    /// <summary>
    /// Popups are on when no release version is known or when it contains "-rc" in any case; for
    /// other versions they stay off, while counting and logging continue.
    /// </summary>
    public static bool PopupWindowsFor(string? releaseVersion)
    {
        return releaseVersion is null || releaseVersion.Length <= 0 || releaseVersion.Contains("-rc", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Czy błędy w tej instancji otwierają okna. Licznik i dziennik działają zawsze.</summary>
    public bool PopupWindows { get; }

    /// <summary>
    /// Order matters here: DetectPostMortem reads the previous session state before WriteState
    /// overwrites it with "pracuje", and the post-mortem and catalog error are recorded only after
    /// the streams are open and warm-up is done.
    /// </summary>
    public ErrorJournal(string dataRoot, Func<DateTimeOffset>? clock = null, KnownErrorCatalog? catalog = null, Func<Stream>? catalogJson = null, bool? popupWindows = null)
    {
        DataRoot = dataRoot;
        PopupWindows = popupWindows ?? PopupWindowsFor(AppReleaseVersion.Current);
        Exception? catalogError = null;
        _catalog = catalog ?? KnownErrorCatalog.LoadOrEmpty(catalogJson ?? KnownErrorCatalog.OpenEmbedded, out catalogError);
        _now = clock ?? (() => DateTimeOffset.UtcNow);
        _dir = Path.Combine(dataRoot, ".music", "errors");
        Directory.CreateDirectory(_dir);
        ErrorOccurrence? postMortem = null;
        try
        {
            // FileShare.None makes this an exclusive lock for the journal's lifetime; a second
            // journal on the same data root gets IOException, keeps every stream null and writes
            // no files.
            _instanceLock = new FileStream(Path.Combine(_dir, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            _instanceLock = null;
        }
        if (_instanceLock is not null)
        {
            // Must run before WriteState below, which replaces the state it inspects.
            postMortem = DetectPostMortem();
            LoadFirstSeenKeys();
            _log = new FileStream(LogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            _firstSeen = new FileStream(FirstSeenPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            _heartbeat = new FileStream(HeartbeatPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            _state = new FileStream(StatePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            WriteState("pracuje");
        }

        // Rozgrzewka ścieżek zapisu, dopasowania i serializacji, żeby pierwszy prawdziwy wpis nie niósł ich kosztu.
        SystemSnapshot.Warm(dataRoot);
        // A thrown and caught exception carries a stack trace and TargetSite, unlike one that is
        // only constructed, so the warm-up Build walks the same code as a real record.
        Exception warmup;
        try
        {
            throw new InvalidOperationException("rozgrzewka");
        }
        catch (InvalidOperationException e)
        {
            warmup = e;
        }
        // Warm-up results are discarded; nothing here is written to a file or added to the lists.
        var first = Build(warmup, "rozgrzewka", "wyjatek");
        _catalog.Match(warmup, "rozgrzewka");
        _catalog.Match(new IOException("rozgrzewka", 24), "rozgrzewka");
        JsonSerializer.SerializeToUtf8Bytes(new { typ = "wystapienie", wystapienie = first }, Json);
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            typ = "pierwsze-wystapienie", klucz = "k", wystapienie = first,
        }, Json);
        JsonSerializer.SerializeToUtf8Bytes(new { typ = "pominiete-limit-minutowy", liczba = 1L, kiedy = _now() }, Json);
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            typ = "licznik", klucz = "k", pierwszeId = "x", liczba = 2, od = _now(), @do = _now(),
        }, Json);
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            typ = "opis-uzytkownika", id = "x", rodzaj = "r", opis = "o", kiedy = _now(),
        }, Json);
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            typ = "szum-sieci", liczba = 1L, odrzucone = 1L,
            typy = new Dictionary<string, long> { ["x"] = 1 }, od = _now(), @do = _now(),
        }, Json);
        PeerNetworkNoise.IsNoise(new AggregateException(new TimeoutException("rozgrzewka")));

        // The first peer-noise minute starts here, after warm-up.
        _peerNoiseMinuteStart = _now();

        JsonSerializer.SerializeToUtf8Bytes(new HeartbeatFile(SystemSnapshot.Capture(dataRoot, null), Array.Empty<string>()), Json);
        _ = JsonSerializer.Serialize(first, Json);

        // A post-mortem goes straight to the lists and the log through Remember, bypassing dedup,
        // the catalog and subscribers; it pops up whenever popups are enabled.
        if (postMortem is not null)
        {
            Remember(postMortem with { Modal = PopupWindows });
        }
        // catalogError is set by LoadOrEmpty through ref; the failure is then recorded as an
        // ordinary occurrence once the journal is ready.
        if (catalogError is not null)
        {
            Record(new InvalidOperationException("Katalog znanych błędów jest uszkodzony i został wyłączony do czasu poprawki: " + catalogError.Message, catalogError),
                "katalog znanych błędów (known-errors.json)");
        }
    }

    /// <summary>Zapisuje jedno wystąpienie. Żaden błąd dziennika nie wraca do aplikacji.</summary>
    public ErrorOccurrence? Record(Exception exception, string location, string kind = "wyjatek", string? feature = null,
        int? resumeFailures = null, bool allowModal = true, bool quiet = false)
    {
        // Dziennik nigdy nie zabija aplikacji, którą ma ratować; błąd zgłoszony w trakcie zapisu nie wchodzi rekurencyjnie.
        if (_inHandler) { return null; }
        // Set only after the guard, so the finally resets it only for the call that set it; a
        // nested call returns before the try.
        _inHandler = true;
        try
        {
        var now = _now();
        location = Truncate(location, MaxLocationChars);
        // Example keys: "System.IO.IOException|sync" and, for a quiet call,
        // "System.IO.IOException|sync|cicho", so quiet and shown records of one error never share
        // a window.
        var key = DedupKeyOf(exception, location) + (quiet ? "|cicho" : "");

        ErrorOccurrence occurrence;
        lock (_lock)
        {
            // Repeat inside an open window: no new id and no new row. The count grows on the copy
            // held in the lists, so user input already applied to it is kept.
            if (_windows.TryGetValue(key, out var window) && now - window.LastSeen < DedupWindow)
            {
                var count = window.Count + 1;
                var current = _pending.Find(o => o.Id == window.Occurrence.Id)
                    ?? _recent.Find(o => o.Id == window.Occurrence.Id)
                    ?? window.Occurrence;
                var next = current with { Count = count };
                // A repeat can lose its popup flag after a dismissal but never gain one.
                next = next with { Modal = current.Modal && !IsSilenced(key, now) };
                // A null resumeFailures keeps the earlier value.
                next = next with { ResumeFailures = resumeFailures ?? current.ResumeFailures };
                occurrence = next;
                // The window keeps its opening time; it is not refreshed by the repeat.
                _windows[key] = (occurrence, window.LastSeen, count);
                Replace(occurrence);
                // Powtórzenia w oknie nie są zapisywane wiersz po wierszu: zwijają się w jeden wiersz licznika.
            }
            else
            {
                // window is default when the key was missing; a non-null occurrence means an
                // expired window, which is closed into a counter row before the key is reused.
                if (window.Occurrence is not null)
                {
                    FlushWindow(key, window);
                }
                occurrence = Build(exception, location, kind) with { Feature = feature, DedupKey = key, ResumeFailures = resumeFailures };
                var depthLimited = false;
                // Only plain exceptions are matched against the catalog; other kinds keep the kind
                // given by the caller.
                if (kind == "wyjatek")
                {
                    // depthLimited is set through ref by the catalog and logged as a separate row
                    // below.
                    var known = _catalog.Match(exception, location, out depthLimited);
                    if (known is not null)
                    {
                        occurrence = occurrence with
                        {
                            Kind = known.Blocking ? "rozpoznany-blokujacy" : "rozpoznany",
                            Code = known.Code,
                            Title = known.Title,
                            Knowledge = known.Knowledge,
                            FixText = known.LastKnownFix?.Text,
                            FixRef = known.LastKnownFix?.Ref,
                            BlockedFeatures = known.BlockedFeatures,
                            Intro = known.Intro,
                            Actions = known.Actions,
                        };
                    }
                }
                // Example: the first HYD-007 occurrence becomes Critical; later ones, and any
                // HYD-008 after it, leave it unchanged.
                if (_critical is null && occurrence.Code is { } critGuard && CriticalCodes.Contains(critGuard))
                {
                    _critical = occurrence;
                }
                if (depthLimited)
                {
                    WriteRow(new { typ = "katalog-granica-glebokosci", wystapienie = occurrence.Id });
                }
                // The && chain calls DecideModal last, so quiet, disabled or disallowed records
                // never use up a slot in the popup rate limit.
                occurrence = occurrence with { Modal = !quiet && PopupWindows && allowModal && DecideModal(key, now, occurrence.Kind) };
                _windows[key] = (occurrence, now, 1);
                // Quiet records are deduplicated and logged but stay out of the lists and are not
                // published.
                if (!quiet) { AddToLists(occurrence); }
                // HashSet.Add returns false for a known key, so the first-seen row is written once
                // per key.
                if (_firstSeenKeys.Add(key))
                {
                    WriteFirstSeen(new { typ = "pierwsze-wystapienie", klucz = key, wystapienie = occurrence });
                }
                // Example: with 60 full rows timed in the last 60 seconds, the next distinct error
                // gets no row; _overRateLimit grows and Heartbeat writes the total. Repeats never
                // reach this point, they only raise a window count.
                while (_fullRows.Count > 0 && now - _fullRows.Peek() >= DedupWindow) { _fullRows.Dequeue(); }
                if (_fullRows.Count < MaxFullRowsPerWindow)
                {
                    _fullRows.Enqueue(now);
                    WriteRow(new { typ = "wystapienie", wystapienie = occurrence });
                }
                else
                {
                    _overRateLimit++;
                }
            }
        }
        // Published outside _lock; Publish takes the lock only to copy the subscriber list.
        if (!quiet) { Publish(occurrence); }
        return occurrence;
        }
        catch { return null; }
        finally { _inHandler = false; }
    }

    /// <summary>
    /// Zapisuje wyłącznie błąd rozpoznany przez katalog.
    /// </summary>
    public ErrorOccurrence? Observe(Exception exception, string location)
    {
        // Unmatched exceptions return null and nothing is stored. Record may still return null
        // when it is already running on this thread.
        try { return _catalog.Match(exception, location) is null ? null : Record(exception, location); }
        catch { return null; }
    }

    public long PeerNoiseTotal { get { return Interlocked.Read(ref _peerNoiseTotal); } }
    public long LocalSocketShortages { get { return Interlocked.Read(ref _localSocketShortages); } }
    public long PeerNoiseTimeouts { get { return Interlocked.Read(ref _peerNoiseTimeouts); } }

    /// <summary>
    /// Takes no _lock, so it can be called from any thread; returns true only when the exception
    /// was counted as peer noise. A local socket shortage is counted even when it is not noise.
    /// </summary>
    public bool CountPeerNoise(Exception exception)
    {
        try
        {
            if (PeerNetworkNoise.IsLocalSocketShortage(exception))
            {
                Interlocked.Increment(ref _localSocketShortages);
            }
            if (!PeerNetworkNoise.IsNoise(exception))
            {
                return default;
            }
            Interlocked.Increment(ref _peerNoiseTotal);
            Interlocked.Increment(ref _peerNoiseMinute);
            var kind = PeerNetworkNoise.KindOf(exception);
            if (kind == "TimeoutException")
            {
                Interlocked.Increment(ref _peerNoiseTimeouts);
            }
            // Starts a new kind at 1 or adds 1 to an existing one.
            _peerNoiseKinds.AddOrUpdate(kind, 1, (_, n) => n + 1);
            return true;
        }
        catch { return default; }
    }

    /// <summary>Raz na minutę (albo na żądanie) zapisuje jeden wiersz podsumowania szumu sieci.</summary>
    private void FlushPeerNoise(DateTimeOffset now, bool force = false)
    {
        // Callers hold _lock, which guards _peerNoiseMinuteStart and _peerRejectedAtMinuteStart;
        // Dispose passes force to write a partial minute.
        if (!force && now - _peerNoiseMinuteStart < TimeSpan.FromMinutes(1))
        {
            return;
        }
        // Exchange reads and resets in one step, so increments from CountPeerNoise during the
        // flush land in the next minute.
        var counted = Interlocked.Exchange(ref _peerNoiseMinute, 0);
        var kinds = new Dictionary<string, long>();
        foreach (var kind in _peerNoiseKinds.Keys)
        {
            if (_peerNoiseKinds.TryRemove(kind, out var n))
            {
                kinds[kind] = n;
            }
        }
        Interlocked.Exchange(ref _peerNoiseLastMinute, counted);
        long rejected = 0;
        try
        {
            var total = PeerRejectedTotal?.Invoke() ?? 0;
            // Example: previous total 100 and current 130 give 30 rejected; a total that goes
            // backwards gives 0 and becomes the new baseline.
            rejected = Math.Max(0, total - _peerRejectedAtMinuteStart);
            _peerRejectedAtMinuteStart = total;
        }
        catch { }
        // A minute with no noise writes no row, yet the minute still restarts below.
        if (counted > 0 || rejected > 0)
        {
            WriteRow(new { typ = "szum-sieci", liczba = counted, odrzucone = rejected, typy = kinds, od = _peerNoiseMinuteStart, @do = now });
        }
        _peerNoiseMinuteStart = now;
    }

    /// <summary>
    /// Closing expired windows and writing the minute summaries happen only here, so without
    /// regular calls expired windows stay open until their key repeats or ForgetKeysAt or Dispose
    /// runs. Every step runs under _lock and failures are swallowed.
    /// </summary>
    public void Heartbeat(SystemSample sample, IReadOnlyList<string> lastLog)
    {
        try
        {
            lock (_lock)
            {
                var now = _now();
                FlushPeerNoise(now);

                // ToList copies the expired entries so the dictionary can be changed inside the
                // loop.
                foreach (var (key, window) in _windows.Where(w => now - w.Value.LastSeen >= DedupWindow).ToList())
                {
                    FlushWindow(key, window);
                    _windows.Remove(key);
                }

                if (_overRateLimit > 0)
                {
                    WriteRow(new { typ = "pominiete-limit-minutowy", liczba = _overRateLimit, kiedy = now });
                    _overRateLimit = 0;
                }

                if (_heartbeat is not null)
                {
                    // Log lines are scrubbed before they reach disk; a null line becomes empty.
                    IReadOnlyList<string> back = [.. lastLog.Select(l => ScrubHome(l) ?? "")];
                    var state = new ErrorJournal.HeartbeatFile(sample, back);
                    var bytes = JsonSerializer.SerializeToUtf8Bytes(state, Json);
                    // Truncate and rewrite so the file always holds one JSON document, which
                    // DetectPostMortem reads after a crash.
                    _heartbeat.SetLength(0);
                    _heartbeat.Position = 0;
                    _heartbeat.Write(bytes);
                    _heartbeat.Flush(true);
                }

                // Rotation starts at 9 MiB, below the 10 MiB MaxLogBytes cap, so rows are normally
                // rotated out before the cap drops them.
                if (_log is not null && _log.Length > 9L * 1024 * 1024)
                {
                    // Rotacja otwiera nowy plik, więc tylko wtedy, gdy aktualna próbka pokazuje zapas deskryptorów.
                    var open = sample.OpenFileDescriptors;
                    var limit = sample.FileDescriptorLimit;
                    // Needs a fresh sample with both values and open descriptors under 90% of the
                    // limit. Example: limit 1024 with 900 open gives 9000 < 9216, so it rotates;
                    // 930 open gives 9300, so it waits for a later heartbeat.
                    if (open is int od && !sample.FileDescriptorsFromLastSample && limit is ulong ln
                        && (ulong)(od * 10L) < ln * 9)
                    {
                        Rotate();
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Normalne zamknięcie: bez tego znacznika następny start opisze sesję jako wypadek.
    /// </summary>
    public void MarkStopping()
    {
        // Any value other than "pracuje" keeps the next start from creating a post-mortem. Call
        // this and MarkStopped before Dispose: afterwards the state stream is disposed and the
        // write is lost in WriteState's catch.
        WriteState("zamykanie");
    }

    public void MarkStopped()
    {
        WriteState("zamknieta");
    }

    /// <summary>
    /// Pending first, then recent; Replace keeps the same id identical in both lists.
    /// </summary>
    public ErrorOccurrence? Find(string id)
    {
        lock (_lock)
        {
            return _pending.Find(o => o.Id == id) ?? _recent.Find(o => o.Id == id);
        }
    }

    /// <summary>
    /// Opcjonalny opis użytkownika: kategoria z UserKinds i komentarz dopisane do wystąpienia i do dziennika.
    /// </summary>
    public bool SaveUserInput(string id, string? kind, string? description)
    {
        // A null kind is allowed, so a description can be saved alone.
        if (kind is not null && !UserKinds.Contains(kind))
        {
            return false;
        }
        // Trimmed and cut to MaxUserDescription characters without an ellipsis; an empty result is
        // stored as null on the occurrence, while the row keeps the trimmed text.
        description = description?.Trim();
        if (description?.Length > MaxUserDescription)
        {
            description = description[..MaxUserDescription];
        }

        lock (_lock)
        {
            // Only occurrences still in memory can be described; an evicted or unknown id returns
            // false and writes nothing.
            var occurrence = _recent.Concat(_pending).FirstOrDefault(o => o.Id == id);
            if (occurrence is null)
            {
                return false;
            }
            Replace(occurrence with
            {
                UserKind = kind,
                UserDescription = string.IsNullOrEmpty(description) ? null : description,
            });
            WriteRow(new
            {
                typ = "opis-uzytkownika",
                id,
                rodzaj = kind,
                opis = description,
                kiedy = _now(),
            });
        }
        return true;
    }

    /// <summary>
    /// Zapomina uciszenia i zamyka okna wszystkich kluczy z danego miejsca.
    /// </summary>
    public void ForgetKeysAt(string location)
    {
        try
        {
            lock (_lock)
            {
                // Keys end with "|" plus the truncated location, as built by DedupKeyOf, so the
                // same truncation is needed for the suffix to match.
                var suffix = "|" + Truncate(location, MaxLocationChars);
                foreach (var key in _dismissedKeys.Keys.Where(k => k.EndsWith(suffix, StringComparison.Ordinal)).ToList())
                {
                    _dismissedKeys.Remove(key);
                }
                foreach (var key in _windows.Keys.Where(k => k.EndsWith(suffix, StringComparison.Ordinal)).ToList())
                {
                    // Open windows are closed with a counter row so their repeats still reach the
                    // log.
                    FlushWindow(key, _windows[key]);
                    _windows.Remove(key);
                }
            }
        }
        catch { }
    }

    /// <summary>Odrzucenie okna modalnego: zniknie ze stanu gotowości, dziennik zostaje.</summary>
    public bool Dismiss(string id)
    {
        lock (_lock)
        {
            // The key is silenced even when the occurrence is only in _recent, but true is
            // returned only when it was pending.
            var occurrence = _pending.Find(x => x.Id == id) ?? _recent.Find(x => x.Id == id);
            if (occurrence is not null) { _dismissedKeys[KeyOf(occurrence)] = _now(); }
            if (occurrence is not null && _pending.Remove(occurrence))
            {
                Replace(occurrence with { Modal = false });
                return true;
            }
        }
        return false;
    }

    private static string KeyOf(ErrorOccurrence occurrence)
    {
        // Falls back to type|location for occurrences without a DedupKey, such as the post-mortem,
        // whose key then becomes "|proces aplikacji".
        return occurrence.DedupKey ?? occurrence.ExceptionType + "|" + occurrence.Location;
    }

    internal static string DedupKeyOf(Exception exception, string location)
    {
        // For an AggregateException only the first flattened inner exception joins the key, e.g.
        // "System.AggregateException(System.TimeoutException)|loc", or
        // "...(System.TimeoutException @ origin)|loc" when PeerNetworkNoise reports an origin. A
        // failure there keeps the plain type.
        var type = exception.GetType().FullName;
        try
        {
            if (exception is AggregateException aggregate)
            {
                var inner = aggregate.Flatten().InnerExceptions;
                if (inner is { Count: > 0 })
                {
                    var cause = inner[0];
                    var origin = PeerNetworkNoise.OriginType(cause);
                    type = origin is null ? type + "(" + cause.GetType().FullName + ")" : $"{type}({cause.GetType().FullName} @ {origin})";
                }
            }
        }
        catch { }
        return type + "|" + location;
    }

    private bool IsSilenced(string key, DateTimeOffset now)
    {
        // Example: a key dismissed at minute 10 stays silenced until just before minute 40.
        return _dismissedKeys.TryGetValue(key, out var since) && now - since < DismissSilence;
    }

    /// <summary>Czy ten błąd wolno pokazać modalnie: nie po uciszeniu, a poza błędami blokującymi
    /// najwyżej MaxModalsPerMinute okien na minutę.</summary>
    private bool DecideModal(string key, DateTimeOffset now, string kind)
    {
        if (IsSilenced(key, now)) { return false; }
        // These kinds bypass the limit and take no slot. Example with MaxModalsPerMinute 1: a
        // popup at 0 s blocks another ordinary popup at 30 s; one at 61 s is allowed once the
        // first time leaves the queue.
        var unscalable = kind is "usluga-wylaczona" or "rozpoznany-blokujacy";
        if (!unscalable)
        {
            while (_modalTimes.Count > 0 && now - _modalTimes.Peek() >= TimeSpan.FromMinutes(1))
            {
                _modalTimes.Dequeue();
            }
            if (_modalTimes.Count >= MaxModalsPerMinute) { return false; }
            _modalTimes.Enqueue(now);
        }
        return true;
    }

    /// <summary>Usługa zgłasza swój stan tutaj.</summary>
    public void ReportService(ServiceState state)
    {
        // Keyed by name, so a later report replaces the earlier one.
        lock (_lock) { _services[state.Name] = state; }
    }

    public ErrorJournalView View()
    {
        lock (_lock)
        {
            // Arrays are copies, so the view does not change when the journal does.
            return new ErrorJournalView(_pending.ToArray(), _recent.ToArray(), _services.Values.ToArray(),
                SystemSnapshot.DetectEnvironment(), SystemSnapshot.CanRestart, (int)DismissSilence.TotalMinutes,
                Interlocked.Read(ref _peerNoiseTotal), Interlocked.Read(ref _peerNoiseLastMinute), PopupWindows);
        }
    }

    /// <summary>Subskrypcja strumienia wystąpień. Kanał ograniczony z DropOldest: wolny klient nie
    /// blokuje nadawcy i nie rośnie pamięć.</summary>
    public ChannelReader<string> Subscribe(out Action unsubscribe)
    {
        // Capacity 16: when full the oldest JSON is dropped, so TryWrite in Publish does not fail
        // while the channel is open.
        var channel = Channel.CreateBounded<string>(new BoundedChannelOptions(16) { FullMode = BoundedChannelFullMode.DropOldest });
        lock (_lock) { _subscribers.Add(channel); }
        // Completing the writer ends the reader's enumeration; a second call does nothing more,
        // since Remove and TryComplete both tolerate repeats.
        unsubscribe = () =>
        {
            lock (_lock) { _subscribers.Remove(channel); }
            channel.Writer.TryComplete();
        };
        return channel.Reader;
    }

    /// <summary>
    /// Writes counter rows for all open windows and a last peer-noise row before closing the
    /// streams; nulling _log makes later WriteRow calls return at once, and closing instance.lock
    /// frees the data root.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            // Otwarte okna domknięte jako wiersze licznika.
            foreach (var (key, window) in _windows) { FlushWindow(key, window); }
            _windows.Clear();

            try { FlushPeerNoise(_now(), force: true); } catch { }
            _log?.Dispose();
            _firstSeen?.Dispose();
            _heartbeat?.Dispose();
            _state?.Dispose();
            _instanceLock?.Dispose();
            _log = null;
        }
    }

    /// <summary>
    /// The id is the first 12 hex digits of a new Guid. The flat inner list follows InnerException
    /// only, up to 5 levels, while InnerDetails also walks AggregateException branches.
    /// </summary>
    private ErrorOccurrence Build(Exception ex, string location, string kind)
    {
        var inner = new List<string>();
        for (var cur = ex.InnerException; cur is not null && inner.Count < 5; cur = cur.InnerException)
        {
            inner.Add(cur.GetType().FullName + ": " + Truncate(ScrubHome(cur.Message), MaxInnerMessageChars));
        }
        return new ErrorOccurrence(
            Guid.NewGuid().ToString("N")[..12], kind, _now(),
            Truncate(location, MaxLocationChars), ex.GetType().FullName,
            Truncate(ScrubHome(ex.Message), MaxMessageChars),
            Truncate(ScrubHome(ex.StackTrace), MaxStackChars), ex.Source, ex.HResult, inner,
            SystemSnapshot.Capture(DataRoot, Queue), null,
            Count: 1) { InnerDetails = InnerDetailsOf(ex) };
    }

    /// <summary>Rozpakowanie AggregateException i InnerException wszerz, z miejscem z TargetSite.</summary>
    internal static IReadOnlyList<InnerExceptionDetail> InnerDetailsOf(Exception ex)
    {
        // The walk starts with ex's children, not ex itself, and runs breadth-first:
        // Aggregate(A(B), C) gives A, C, B.
        var details = new List<InnerExceptionDetail>();
        try
        {
            var queue = new Queue<Exception>();
            EnqueueInner(queue, ex);
            while (queue.Count > 0 && details.Count < MaxInnerDetails)
            {
                var cur = queue.Dequeue();
                var target = cur.TargetSite;
                // Declaring type and method of the throwing method, or null for an exception that
                // was never thrown.
                string? location = target is not null ? target.DeclaringType?.FullName + "." + target.Name : null;
                details.Add(new InnerExceptionDetail(
                    cur.GetType().FullName ?? cur.GetType().Name,
                    Truncate(ScrubHome(cur.Message), MaxInnerMessageChars),
                    location,
                    cur.StackTrace is null ? null : Truncate(ScrubHome(cur.StackTrace), MaxInnerStackChars)));
                EnqueueInner(queue, cur);
            }
        }
        catch { }
        return details;
    }

    /// <summary>Katalog domowy, login i adresy IP znikają z komunikatów i stosów przed zapisem.</summary>
    private static readonly string? Home = (Environment.GetEnvironmentVariable("HOME") is { Length: > 1 } home ? home : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) is { Length: > 1 } profile ? profile.TrimEnd('/') : null;
    /// <summary>
    /// Home is HOME when longer than one character, else the profile folder, trimmed of a trailing
    /// '/'; a result of "/" or empty gives null, so the root is never replaced.
    /// </summary>
    private static readonly string Login = Environment.UserName;

    /// <summary>
    /// A null prefix gives "(?!)", which never matches. The lookahead needs the prefix to be
    /// followed by '/', the end, or a character other than a word character, '.' or '-', so
    /// "/home/ann" is replaced in "/home/ann/x" but not in "/home/anna".
    /// </summary>
    private static Regex PathRegex(string? prefix)
    {
        return new Regex(prefix is null ? "(?!)" : Regex.Escape(prefix) + "(?=/|$|[^\\w.-])", RegexOptions.CultureInvariant);
    }

    private static readonly Regex HomePath = PathRegex(Home);
    /// <summary>
    /// An empty login gives a null prefix and so a regex that never matches.
    /// </summary>
    private static readonly Regex UsersLogin = PathRegex(Login.Length > 0 ? "/Users/" + Login : null);
    private static readonly Regex HomeLogin = PathRegex(Login.Length > 0 ? "/home/" + Login : null);
    /// <summary>
    /// Lookbehinds skip numbers after a word character, after a digit and dot, after "ersion " or
    /// "ersion=", after "v" or after "Runtime "; the lookahead skips those followed by a word
    /// character or a dot and word character. An optional port is part of the match.
    /// </summary>
    private static readonly Regex Ipv4 = new(@"(?<!\w)(?<!\d\.)(?<!ersion[ =])(?<!\bv)(?<!Runtime )(?:\d{1,3}\.){3}\d{1,3}(?::\d{1,5})?(?!\w|\.\w)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Broad on purpose, with optional brackets, zone and port; ScrubHome replaces only candidates
    /// that parse as IPv6.
    /// </summary>
    private static readonly Regex Ipv6Candidate = new(@"\[?[0-9A-Fa-f]{0,4}(?::[0-9A-Fa-f]{0,4}){2,7}(?:%\w+)?\]?(?::\d{1,5})?", RegexOptions.CultureInvariant);

    internal static string? ScrubHome(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        // Home goes first, so a home path under /home/<login> becomes "~" and the login rules only
        // see what is left.
        text = HomePath.Replace(text, "~");
        text = UsersLogin.Replace(text, "/Users/<login>");
        text = HomeLogin.Replace(text, "/home/<login>");
        text = Ipv4.Replace(text, m => IPAddress.TryParse(m.Value.Split(':')[0], out var ip) && !IPAddress.IsLoopback(ip) ? "<ip>" : m.Value);
        // IPv6: pełna forma i zwinięta, bez adresów pętli zwrotnej.
        text = Ipv6Candidate.Replace(text, m =>
        {
            var candidate = m.Value.Trim('[', ']');
            var suffix = m.Value.IndexOf(']');
            // For "[fe80::1]:8080" only the text inside the brackets is parsed, so the whole match
            // including the port becomes "<ip>"; "::1" stays as loopback.
            if (suffix >= 0) { candidate = m.Value.Substring(1, suffix - 1); }
            return candidate.Contains(':') && IPAddress.TryParse(candidate, out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && !IPAddress.IsLoopback(ip) ? "<ip>" : m.Value;
        });
        return text;
    }

    /// <summary>Po twardym crashu stan sesji zostaje "pracuje": wtedy powstaje wpis post-mortem z ostatnim heartbeatem.</summary>
    private ErrorOccurrence? DetectPostMortem()
    {
        try
        {
            // Only the exact text "pracuje" counts as an abrupt end; "zamykanie" and "zamknieta"
            // do not. Any read or parse failure, including a broken heartbeat file, returns null
            // and gives no post-mortem.
            if (!File.Exists(StatePath) || File.ReadAllText(StatePath).Trim() != "pracuje")
            {
                return null;
            }
            SystemSample? sample = null;
            IReadOnlyList<string>? lastLog = null;
            if (File.Exists(HeartbeatPath) && new FileInfo(HeartbeatPath).Length > 0)
            {
                var hb = JsonSerializer.Deserialize<HeartbeatFile>(File.ReadAllBytes(HeartbeatPath), Json);
                sample = hb?.Sample;
                // Lines are scrubbed again on read.
                lastLog = hb?.LastLog?.Select(l => ScrubHome(l) ?? "").ToList();
            }
            return new ErrorOccurrence(
                Guid.NewGuid().ToString("N")[..12], "post-mortem",
                sample?.AtUtc ?? File.GetLastWriteTimeUtc(StatePath),
                "proces aplikacji", null,
                "Poprzednia sesja aplikacji zakończyła się nagle, bez normalnego zamknięcia. Poniżej ostatni stan zapisany przed jej końcem.",
                null, null, 0, [], sample, lastLog);
        }
        catch { return null; }
    }

    /// <summary>
    /// Unlike Record, it skips dedup, the catalog, the first-seen file and the row cap.
    /// </summary>
    private void Remember(ErrorOccurrence occurrence)
    {
        lock (_lock)
        {
            AddToLists(occurrence);
            WriteRow(new { typ = "wystapienie", wystapienie = occurrence });
        }
    }

    /// <summary>
    /// Caller holds _lock. Every occurrence enters _recent, only popups enter _pending; the 51st
    /// occurrence pushes the oldest one out of _recent.
    /// </summary>
    private void AddToLists(ErrorOccurrence o)
    {
        _recent.Add(o);
        if (_recent.Count > MaxRecent) { _recent.RemoveAt(0); }
        if (!o.Modal) { return; }
        _pending.Add(o);
        if (_pending.Count > MaxPending) { _pending.RemoveAt(0); }
    }

    /// <summary>
    /// Swaps by Id in both lists; an occurrence already evicted is not re-added.
    /// </summary>
    private void Replace(ErrorOccurrence o)
    {
        var i = _recent.FindIndex(x => x.Id == o.Id);
        if (i >= 0) { _recent[i] = o; }
        var j = _pending.FindIndex(x => x.Id == o.Id);
        if (j >= 0) { _pending[j] = o; }
    }

    /// <summary>
    /// od is the window's opening time, do the flush time, and the count includes the first
    /// occurrence: three records of one key give liczba 3, beside the full row already written for
    /// the first.
    /// </summary>
    private void FlushWindow(string key, (ErrorOccurrence Occurrence, DateTimeOffset LastSeen, int Count) window)
    {
        // Okno z jednym wystąpieniem nie dostaje wiersza licznika.
        if (window.Count > 1)
        {
            WriteRow(new { typ = "licznik", klucz = key, pierwszeId = window.Occurrence.Id, liczba = window.Count, od = window.LastSeen, @do = _now() });
        }
    }

    /// <summary>
    /// Appends one JSON Lines row and flushes it to disk; every caller holds _lock, which keeps
    /// rows whole and the size check in step. Example: at 10 485 700 bytes a 100-byte row needs 10
    /// 485 801 &gt; 10 485 760 and is dropped.
    /// </summary>
    private void WriteRow(object row)
    {
        if (_log is null) { return; }
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(row, Json);
            if (_log.Length + bytes.Length + 1 > MaxLogBytes)
            {
                _droppedOverCap++;
                return;
            }
            _log.Write(bytes);
            _log.WriteByte((byte)'\n');
            _log.Flush(true);
        }
        catch { }
    }

    private void Rotate()
    {
        // If the move fails, the current file stays in use and nothing changes.
        try { File.Move(LogPath, RotatedLogPath, overwrite: true); } catch { return; }
        try
        {
            // The new stream is opened before the old one is closed, so a failed open leaves _log
            // on the old stream, not on a disposed one.
            var next = new FileStream(LogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            var old = _log;
            _log = next;
            old?.Dispose();
            // The dropped-row count becomes the first row of the new file.
            if (_droppedOverCap > 0)
            {
                WriteRow(new { typ = "pominiete-ponad-limit", liczba = _droppedOverCap, kiedy = _now() });
                _droppedOverCap = 0;
            }
        }
        catch { }
    }

    /// <summary>
    /// Same append and flush as WriteRow, but rows past MaxFirstSeenBytes are dropped uncounted;
    /// the key stays in _firstSeenKeys, so that first-seen row is never retried.
    /// </summary>
    private void WriteFirstSeen(object row)
    {
        if (_firstSeen is null) { return; }
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(row, Json);
            if (_firstSeen.Length + bytes.Length + 1 > MaxFirstSeenBytes) { return; }
            _firstSeen.Write(bytes);
            _firstSeen.WriteByte((byte)'\n');
            _firstSeen.Flush(true);
        }
        catch { }
    }

    /// <summary>
    /// Only the "klucz" field of each row is read. A line that fails to parse, such as one cut
    /// short when an earlier session ended abruptly, is skipped and loading goes on.
    /// </summary>
    private void LoadFirstSeenKeys()
    {
        try
        {
            if (!File.Exists(FirstSeenPath)) { return; }
            foreach (var line in File.ReadLines(FirstSeenPath))
            {
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    if (doc.RootElement.TryGetProperty("klucz", out var k) && k.GetString() is { } key)
                    {
                        _firstSeenKeys.Add(key);
                    }
                }
                catch (JsonException) { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Replaces the file with a single word; Flush(true) forces it to disk so the value survives a
    /// crash right after.
    /// </summary>
    private void WriteState(string state)
    {
        try
        {
            if (_state is null) { return; }
            var bytes = Encoding.UTF8.GetBytes(state);
            _state.SetLength(0);
            _state.Position = 0;
            _state.Write(bytes);
            _state.Flush(true);
        }
        catch { }
    }

    /// <summary>
    /// Serialized once for all subscribers; the list is copied under _lock and written outside it,
    /// and DropOldest channels never block here.
    /// </summary>
    private void Publish(ErrorOccurrence o)
    {
        try
        {
            var json = JsonSerializer.Serialize(o, Json);
            Channel<string>[] copy;
            lock (_lock) { copy = _subscribers.ToArray(); }
            foreach (var channel in copy) { channel.Writer.TryWrite(json); }
        }
        catch { }
    }

    /// <summary>
    /// Null becomes empty; a cut string is max characters plus "…", so max 3 and "abcdef" give
    /// "abc…".
    /// </summary>
    private static string Truncate(string? s, int max)
    {
        if (s is null) { return ""; }
        return s.Length <= max ? s : s[..max] + "…";
    }

    /// <summary>
    /// An AggregateException adds its direct inner exceptions, not the flattened set; nested
    /// aggregates are expanded when the walk reaches them.
    /// </summary>
    internal static void EnqueueInner(Queue<Exception> queue, Exception parent)
    {
        switch (parent)
        {
            case AggregateException aggregate:
                foreach (var inner in aggregate.InnerExceptions)
                {
                    queue.Enqueue(inner);
                }
                return;
            default:
                if (parent.InnerException is { } child)
                {
                    queue.Enqueue(child);
                }
                return;
        }
    }

    /// <summary>
    /// Shape of heartbeat.json, written by Heartbeat and read back by DetectPostMortem.
    /// </summary>
    private sealed record HeartbeatFile(SystemSample Sample, IReadOnlyList<string> LastLog);
}
