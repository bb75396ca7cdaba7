/*
 * Tracks the process's open file descriptor count across search scopes and writes one text line
 * per event through the supplied writer. Begin records baseline readings in a Scope: open
 * descriptors, noise total, peer probe counters and timeouts. It adds the scope to a shared active
 * list under a lock and starts the sampling timer when the list goes from empty to one. Each timer
 * tick runs Sample, which raises every active scope's peak and, after a large enough jump, starts
 * an lsof snapshot outside the lock. Disposing a scope calls End once, which removes it, stops the
 * timer when no scopes remain and writes a summary of deltas.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Globalization;
using System.Net.Sockets;
using Soulseek;

namespace EvdaVo.HydraTION.Services;

/// <summary>Okres życia zakresu wyszukiwania; usuwanie zwalnia zakres i dopisuje linię podsumowania z przyrostami z pomiarów.</summary>
public interface ISearchScope : IDisposable
{
    /// <summary>Liczba plików kandydackich po filtrze wariantu, znana dopiero po jej zastosowaniu.</summary>
    void SetResult(int candidates, int? responses = null, int? files = null);
}

/// <summary>
/// Przypisuje zużycie deskryptorów plików procesu do konkretnych zakresów wyszukiwania: w trakcie zakresów próbkuje
/// liczbę otwartych deskryptorów, a przy dużym skoku od startu zakresu wykonuje zrzut lsof.
/// </summary>
public sealed class SearchTelemetry : ISearchTelemetry, IDisposable
{
    /// <summary>
    /// Sink for every log line, called from Begin, End, Note, Sample and from background snapshot
    /// tasks.
    /// </summary>
    private readonly Action<string> _write;
    /// <summary>
    /// Returns null when the count cannot be read; Sample then returns early and the summary prints
    /// "?".
    /// </summary>
    private readonly Func<int?> _openFd;
    private readonly Func<ulong?> _fdLimit;
    /// <summary>
    /// Cumulative counter; each scope stores its value at Begin and End prints the difference.
    /// </summary>
    private readonly Func<long> _noiseTotal;
    private readonly Func<long>? _noiseTimeouts;
    /// <summary>
    /// When null, Sample never selects a snapshot.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>>? _lsof;
    private readonly Func<DateTimeOffset> _now;
    private readonly int _jumpThresholdFd;
    private readonly TimeSpan _sampleInterval;
    private readonly TimeSpan _snapshotCooldown;
    /// <summary>
    /// Compared with _snapshotsTaken, which is never reset, so the cap holds for the whole life of
    /// this instance.
    /// </summary>
    private readonly int _maxSnapshots;
    private readonly Lock _lock = new();
    /// <summary>
    /// Shared by Begin, Sample and End; read and changed only under _lock.
    /// </summary>
    private readonly List<Scope> _active = [];
    /// <summary>
    /// AsyncLocal, so an element id set by Begin flows into nested scopes and Note calls on the
    /// same async flow.
    /// </summary>
    private readonly AsyncLocal<string?> _currentItem = new();
    private readonly Timer? _timer;
    private int _snapshotsTaken;
    /// <summary>
    /// Zero means no reading yet; LastKnownFd maps it to null.
    /// </summary>
    private int _lastFd;
    /// <summary>
    /// Reentrancy flag, 0 or 1, set by the timer callback around Sample.
    /// </summary>
    private int _sampling;
    /// <summary>
    /// MinValue means the cooldown never holds back the first snapshot.
    /// </summary>
    private DateTimeOffset _lastSnapshotAt = DateTimeOffset.MinValue;

    /// <summary>Ostatni znany odczyt deskryptorów procesu, nawet jeśli skoku nie zarejestrowano.</summary>
    public int? LastKnownFd => _lastFd == 0 ? null : _lastFd;

    /// <summary>Licznik prób połączeń z peerami, do podsumowania zakresu wyszukiwania.</summary>
    public PeerConnectionCounter? PeerProbes { get; }

    /// <summary>Bramka (`PeerAdmissionGate`) strzegąca prób połączeń z peerami, jeśli jest włączona.</summary>
    public PeerAdmissionGate? PeerGate { get; }

    /// <summary>
    /// The timer is created with infinite due time and period, so no tick runs until Begin starts
    /// it with _sampleInterval.
    /// </summary>
    public SearchTelemetry(
        Action<string> write,
        Func<int?> openFd,
        Func<ulong?> fdLimit,
        Func<long> noiseTotal,
        Func<CancellationToken, Task<string>>? lsof,
        Func<DateTimeOffset>? now = null,
        int jumpThresholdFd = 1000,
        TimeSpan? sampleInterval = null,
        TimeSpan? snapshotCooldown = null,
        bool autoSample = true,
        int maxSnapshots = 3,
        PeerConnectionCounter? peerProbes = null,
        Func<long>? noiseTimeouts = null,
        PeerAdmissionGate? peerGate = null)
    {
        _write = write;
        _openFd = openFd;
        _fdLimit = fdLimit;
        _noiseTotal = noiseTotal;
        _lsof = lsof;
        PeerProbes = peerProbes;
        _noiseTimeouts = noiseTimeouts;
        PeerGate = peerGate;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _jumpThresholdFd = jumpThresholdFd;
        _snapshotCooldown = snapshotCooldown ?? TimeSpan.FromSeconds(30);
        _maxSnapshots = maxSnapshots;
        if (autoSample)
        {
            _timer = new Timer(_ =>
            {
                // If an earlier tick is still inside Sample, this tick returns at once instead of
                // sampling concurrently.
                if (Interlocked.CompareExchange(ref _sampling, 1, 0) != 0)
                    return;
                try { Sample(); }
                finally { Volatile.Write(ref _sampling, 0); }
            }, null, Timeout.Infinite, Timeout.Infinite);
        }
        _sampleInterval = sampleInterval ?? TimeSpan.FromMilliseconds(250);
    }

    public ISearchScope Begin(SearchScopeKind kind, string label, string? itemId = null)
    {
        if (kind == SearchScopeKind.Element && itemId is not null)
            _currentItem.Value = itemId;
        // The item id is the explicit itemId, then the flow's current element, then "wishlist" for
        // that label, else "?". Example: a Variant scope with no itemId, started inside an Element
        // scope for "abc", gets "abc".
        var scope = new Scope(this, kind, label, itemId ?? _currentItem.Value ?? (label == "wishlist" ? "wishlist" : "?"),
            _openFd(), _noiseTotal(), _now(),
            PeerProbes?.Total ?? 0, PeerProbes?.InDownload ?? 0, _noiseTimeouts?.Invoke() ?? 0);
        if (scope.FdBefore is { } f)
            Volatile.Write(ref _lastFd, f);

        lock (_lock)
        {
            _active.Add(scope);
            // Only Variant scopes count as searches. Example: two Variant scopes already active
            // plus this one give search=3, and every active Variant scope's ActivePeak becomes at
            // least 3, the new one included.
            var search = _active.Count(a => a.IsSearch);
            foreach (var a in _active.Where(a => a.IsSearch))
                a.ActivePeak = Math.Max(a.ActivePeak, search);
            scope.ActiveAtStart = scope.IsSearch ? search : 0;
            // The timer starts only when the count goes from zero to one; later scopes reuse the
            // running timer.
            if (_active.Count == 1)
                _timer?.Change(_sampleInterval, _sampleInterval);
        }
        _write($"{Stamp(scope.StartedAt)} Wyszukiwanie start: {scope.Describe()} fd_przed={Fd(scope.FdBefore)}" +
               (scope.IsSearch ? $" aktywne_wyszukiwania_start={scope.ActiveAtStart}" : ""));
        return scope;
    }

    /// <summary>Odczyt deskryptorów kilka razy na sekundę śledzi szczyt w trakcie zakresów bez uruchamiania lsof przy każdym odczycie.</summary>
    public void Sample()
    {
        // The reading is taken before the lock is entered.
        var fd = _openFd();
        if (fd is null) return;
        Volatile.Write(ref _lastFd, fd.Value);
        // Wybór przebiega pod blokadą, wykonanie lsof odbywa się poza nią bez oczekiwania.
        var snapshots = new List<(Scope, int)>();
        lock (_lock)
        {
            var now = _now();
            foreach (var scope in _active)
            {
                if (fd.Value > (scope.FdPeak ?? 0)) scope.FdPeak = fd;
                // Example: before=200, threshold 1000, fd=1250 gives a jump of 1050. This
                // qualifies if the cooldown has passed, the cap is not reached and this scope has
                // no snapshot yet.
                if (_lsof is not null && !scope.Snapshotted && scope.FdBefore is { } before
                    && fd - before >= _jumpThresholdFd
                    && now - _lastSnapshotAt >= _snapshotCooldown
                    && _snapshotsTaken < _maxSnapshots)
                {
                    scope.Snapshotted = true;
                    _lastSnapshotAt = now;
                    _snapshotsTaken++;
                    if (_snapshotsTaken == _maxSnapshots)
                        _write($"{Stamp(now)} Wyszukiwanie zrzut lsof: osiągnięto sufit {_maxSnapshots} zrzutów na przebieg — kolejne skoki FD bez zrzutu.");
                    snapshots.Add((scope, fd.Value - before));
                    // Stops after the first qualifying scope, so one tick selects at most one
                    // snapshot.
                    break;
                }
            }
        }
        foreach (var (scope, jump) in snapshots)
            _ = SnapshotAsync(scope, jump, fd.Value);
    }

    private async Task SnapshotAsync(Scope scope, int jump, int fd)
    {
        try
        {
            // The null-forgiving operator relies on Sample selecting snapshots only when _lsof is
            // set.
            var output = await _lsof!(CancellationToken.None);
            _write($"{Stamp(_now())} Wyszukiwanie zrzut lsof (skok FD +{jump} od startu, fd={fd}): {scope.Describe()} {output}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failure other than cancellation becomes one "unavailable" line carrying only the
            // exception type name.
            _write($"{Stamp(_now())} Wyszukiwanie zrzut lsof niedostępny: {ex.GetType().Name} ({scope.Describe()})");
        }
    }

    /// <summary>Jeden wiersz na zakres: przyrosty liczników od startu zakresu; brak odczytu zaznacza się znakiem „?”.</summary>
    private void End(Scope s)
    {
        // The Change call is wrapped because Dispose may already have disposed the timer while
        // scopes were still open.
        lock (_lock)
        {
            _active.Remove(s);
            if (_active.Count == 0)
            {
                try { _timer?.Change(Timeout.Infinite, Timeout.Infinite); }
                catch (ObjectDisposedException) { }
            }
        }
        var after = _openFd();
        // Szczyt uwzględnia także odczyt tuż po zakończeniu, gdyż przy krótkim zakresie zapis mógł odbyć się bezpośrednio przedtem.
        var peak = Math.Max(s.FdPeak ?? 0, Math.Max(s.FdBefore ?? 0, after ?? 0));
        var end = _now();
        // Numbers use invariant culture. Peer probe fields appear only for Variant scopes when
        // PeerProbes is set, and kandydaci_po_filtrze shows "?" if SetResult was never called.
        _write($"{Stamp(end)} Wyszukiwanie koniec: {s.Describe()} czas={(end - s.StartedAt).TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)}s " +
               $"fd_przed={Fd(s.FdBefore)} fd_szczyt={(peak == 0 ? "?" : peak.ToString(CultureInfo.InvariantCulture))} fd_po={Fd(after)} " +
               $"limit={_fdLimit()?.ToString(CultureInfo.InvariantCulture) ?? "?"} " +
               $"szum=+{_noiseTotal() - s.NoiseBefore} " +
               $"{(s.IsSearch ? $"aktywne_wyszukiwania_start={s.ActiveAtStart} aktywne_wyszukiwania_szczyt={s.ActivePeak} " : "")}" +
               $"{(s.Responses is { } r ? "odpowiedzi=" + r.ToString(CultureInfo.InvariantCulture) + " " : "")}" +
               $"{(s.Files is { } f ? "pliki=" + f.ToString(CultureInfo.InvariantCulture) + " " : "")}" +
               $"{(PeerProbes is null || !s.IsSearch ? "" : $"proby_polaczen=+{PeerProbes.Total - s.ProbesBefore} proby_w_pobieraniu=+{PeerProbes.InDownload - s.DownloadProbesBefore} proby_szczyt_na_s={PeerProbes.PeakPerSecondSince(s.StartedAt)} fd_przy_probach_szczyt={PeerProbes.PeakFdAtCallSince(s.StartedAt)} szum_timeouty=+{(_noiseTimeouts?.Invoke() ?? 0) - s.TimeoutsBefore} ")}" +
               $"kandydaci_po_filtrze={s.Candidates?.ToString(CultureInfo.InvariantCulture) ?? "?"}");
    }

    private static string Fd(int? v) => v?.ToString(CultureInfo.InvariantCulture) ?? "?";
    /// <summary>
    /// The timestamp is converted to UTC with millisecond precision and a trailing Z.
    /// </summary>
    private static string Stamp(DateTimeOffset t) => "at=" + t.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    /// <inheritdoc />
    public void Note(string text) =>
        _write($"{Stamp(_now())} Wyszukiwanie bramka: element={_currentItem.Value ?? "?"} {text}");

    /// <summary>
    /// Stops only the timer; open scopes can still be disposed and End still writes their
    /// summaries.
    /// </summary>
    public void Dispose() => _timer?.Dispose();

    /// <summary>
    /// Holds one scope's baselines and results; the owner mutates FdPeak, Snapshotted and the
    /// activity counts under its lock.
    /// </summary>
    private sealed class Scope : ISearchScope
    {
        private readonly SearchTelemetry _owner;
        private readonly SearchScopeKind _kind;
        private readonly string _label;
        private readonly string _itemId;
        /// <summary>
        /// 0 until the first Dispose, then 1.
        /// </summary>
        private int _disposed;

        public Scope(SearchTelemetry owner, SearchScopeKind kind, string label, string itemId,
            int? fdBefore, long noiseBefore, DateTimeOffset startedAt,
            long probesBefore, long downloadProbesBefore, long timeoutsBefore)
        {
            _owner = owner;
            _kind = kind;
            _label = label;
            _itemId = itemId;
            FdBefore = fdBefore;
            // The peak starts at the baseline, so a scope with no samples still reports its
            // starting count.
            FdPeak = fdBefore;
            NoiseBefore = noiseBefore;
            ProbesBefore = probesBefore;
            TimeoutsBefore = timeoutsBefore;
            DownloadProbesBefore = downloadProbesBefore;
            StartedAt = startedAt;
        }

        public int? FdBefore { get; }
        public int? FdPeak { get; set; }
        public long NoiseBefore { get; }
        public long ProbesBefore { get; }
        public long TimeoutsBefore { get; }
        public long DownloadProbesBefore { get; }
        public DateTimeOffset StartedAt { get; }
        /// <summary>
        /// Set once by Sample, limiting each scope to one lsof snapshot.
        /// </summary>
        public bool Snapshotted { get; set; }
        public int? Candidates { get; private set; }
        public int? Responses { get; private set; }
        public int? Files { get; private set; }
        public bool IsSearch => _kind == SearchScopeKind.Variant;
        /// <summary>Liczba zakresów szukających w toku w chwili startu danego zakresu (licząc sam ten zakres, jeśli jest szukający).</summary>
        public int ActiveAtStart { get; set; }
        /// <summary>
        /// Highest number of concurrent Variant scopes seen by Begin while this scope was active.
        /// </summary>
        public int ActivePeak { get; set; }

        /// <summary>
        /// Example: an Element scope labelled "element" for id "abc" gives "element=abc
        /// zakres=element"; a Variant labelled "flac" gives "element=abc wariant=flac".
        /// </summary>
        public string Describe() => "element=" + _itemId + " "
            + (_kind == SearchScopeKind.Element ? "zakres=element" + (_label == "element" ? "" : " " + _label) : "wariant=" + _label);

        /// <summary>
        /// Each call overwrites all three values, so the last call before Dispose is what End
        /// prints.
        /// </summary>
        public void SetResult(int candidates, int? responses = null, int? files = null)
        {
            Candidates = candidates;
            Responses = responses;
            Files = files;
        }

        public void Dispose()
        {
            // Exchange lets only the first Dispose call run End, so repeated disposal writes no
            // second summary.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                _owner.End(this);
        }
    }
}
