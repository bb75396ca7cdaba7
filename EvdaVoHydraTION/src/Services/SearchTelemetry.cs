/*
 * Records timing and resource counters around search scopes and writes one log line when a scope
 * starts and one when it ends. Begin reads baseline counters into a Scope and adds it to a shared
 * active list under a lock. A timer runs only while that list is non-empty and calls Sample, which
 * tracks each scope's peak open-descriptor count and can trigger an lsof snapshot when the count
 * jumps. Disposing a scope calls End, which removes it from the list and logs the changes since
 * its baselines. NullSearchTelemetry offers the same interface but writes nothing.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace EvdaVo.HydraTION.Services;

public sealed class SearchTelemetry : ISearchTelemetry, IDisposable
{
    private readonly Action<string> _write;
    private readonly Func<int?> _openFd;
    private readonly Func<ulong?> _fdLimit;
    private readonly Func<long> _noiseTotal;
    private readonly Func<long> _noiseTimeouts;
    private readonly Func<CancellationToken, Task<string>> _lsof;
    private readonly Func<DateTimeOffset> _now;
    private readonly int _jumpThresholdFd;
    private readonly TimeSpan _snapshotCooldown;
    private readonly int _maxSnapshots;
    /// <summary>
    /// Counts the lsof snapshots taken over this instance's lifetime; once it reaches
    /// _maxSnapshots, no more snapshots are taken.
    /// </summary>
    private int _snapshotsTaken;
    /// <summary>
    /// Holds the last descriptor count seen by Begin or Sample; 0 means no count has been seen yet,
    /// and LastKnownFd reports that as null.
    /// </summary>
    private int _lastFd;
    /// <summary>
    /// Set to 1 while a timer-driven Sample runs; a timer tick that finds it set skips its turn
    /// instead of running alongside.
    /// </summary>
    private int _sampling;
    private readonly Timer _timer;
    public SearchTelemetry(Action<string> write,
        Func<int?> openFd,
        Func<ulong?> fdLimit,
        Func<long> noiseTotal,
        Func<CancellationToken, Task<string>> lsof,
        Func<DateTimeOffset> now = null,
        int jumpThresholdFd = 1_000,
        TimeSpan? sampleInterval = null,
        TimeSpan? snapshotCooldown = null,
        bool autoSample = true,
        int maxSnapshots = 3,
        PeerConnectionCounter peerProbes = null,
        Func<long> noiseTimeouts = null,
        PeerAdmissionGate peerGate = null,
        Func<long> localShortages = null)
    {
        _write = write;
        _openFd = openFd;
        _fdLimit = fdLimit;
        _noiseTotal = noiseTotal;
        _lsof = lsof;
        PeerProbes = peerProbes;
        _noiseTimeouts = noiseTimeouts;
        PeerGate = peerGate;
        _localShortages = localShortages;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _jumpThresholdFd = jumpThresholdFd;
        _snapshotCooldown = snapshotCooldown ?? TimeSpan.FromSeconds(30);
        _maxSnapshots = maxSnapshots;
        // The timer is created stopped (infinite due time); Begin starts it when the first scope
        // becomes active and End stops it when the last one leaves. When autoSample is false,
        // _timer stays null and Sample runs only when called directly.
        if (autoSample)
            _timer = new Timer(_ =>
            {
                if (Interlocked.CompareExchange(ref _sampling, 1, 0) is not 0) return;
                try { Sample(); }
                finally { Volatile.Write(ref _sampling, 0); }
            }, null, Timeout.Infinite, Timeout.Infinite);
        _sampleInterval = sampleInterval ?? TimeSpan.FromMilliseconds(250);
    }
    private readonly TimeSpan _sampleInterval;
    public PeerConnectionCounter PeerProbes { get; }
    public PeerAdmissionGate PeerGate { get; }
    private readonly Func<long> _localShortages;

    /// <summary>
    /// Returns zero when no shortage counter was supplied.
    /// </summary>
    public long LocalSocketShortages => _localShortages?.Invoke() ?? 0;

    public int? LastKnownFd => _lastFd is 0 ? null : _lastFd;

    private readonly Lock _lock = new();
    private readonly List<Scope> _active = [];
    /// <summary>
    /// Because this is an AsyncLocal, an item id set by an Item scope flows into scopes begun later
    /// in the same async flow, so variant scopes inherit it without being passed an itemId.
    /// </summary>
    private readonly AsyncLocal<string> _currentItem = new();
    private DateTimeOffset _lastSnapshotAt = DateTimeOffset.MinValue;

    public ISearchScope Begin(SearchScopeKind kind, string label,
        string itemId = null)
    {
        if (kind is SearchScopeKind.Element && itemId is not null)
            _currentItem.Value = itemId;
        // The item id falls back from the explicit argument, to the current flowing item, to
        // "wishlist" when that is the label, and otherwise to "?". Baseline counters are read here
        // so that End can log the changes since this point.
        var scope = new Scope(this, kind, label,
            itemId ?? _currentItem.Value ?? (label == "wishlist" ? "wishlist" : "?"), _openFd(),
            _noiseTotal(), _now(), PeerProbes?.Total ?? 0,
            PeerProbes?.InDownload ?? 0,
        _noiseTimeouts?.Invoke() ?? 0);
        // A null descriptor count leaves _lastFd unchanged.
        if (scope.FdBefore is { } start) Volatile.Write(ref _lastFd, start);
        lock (_lock)
        {
            _active.Add(scope);
            // Only Variant scopes count as searches. Example: with two variant scopes already
            // active, adding a third gives running = 3, and every active search's ActivePeak is
            // raised to at least 3.
            var running = _active.Count(a => a.IsSearch);
            foreach (var a in _active.Where(a => a.IsSearch))
                a.ActivePeak = Math.Max(a.ActivePeak, running);
            scope.ActiveAtStart = scope.IsSearch ? running : 0;
            // A count of 1 after the add means this is the first active scope, so sampling starts
            // now.
            if (_active.Count == 1) _timer?.Change(_sampleInterval, _sampleInterval);
        }
        _write($"{Stamp(scope.StartedAt)} Wyszukiwanie start: {scope.Describe()} fd_przed={Fd(scope.FdBefore)}" +
               (scope.IsSearch ? $" aktywne_wyszukiwania_start={scope.ActiveAtStart}" : ""));
        return scope;
    }

    public void Sample()
    {
        // When the descriptor count is unavailable, the tick does nothing at all, including peak
        // tracking.
        if (_openFd() is not { } fd) return;
        Volatile.Write(ref _lastFd, fd);
        List<(Scope Scope, int Jump)> snapshots = [];
        lock (_lock)
        {
            var now = _now();
            foreach (var s in _active)
            {
                // The peak only ever rises, and only from positive readings.
                if (fd is > 0 and var f && (s.FdPeak is not { } peak || f > peak))
                    s.FdPeak = fd;
                // A snapshot needs four things: a baseline, a rise since this scope started that
                // reaches the threshold, an elapsed cooldown since the last snapshot, and the
                // per-instance cap not yet reached. Example with the defaults: FdBefore 200 and fd
                // 1250 give a jump of 1050, which is at least 1000, so a snapshot is taken if 30 s
                // have passed and fewer than 3 snapshots were taken.
                if (_lsof is not null && !s.Snapshotted && s.FdBefore is { } before &&
                    fd - before is var jump && jump >= _jumpThresholdFd &&
                    now - _lastSnapshotAt >= _snapshotCooldown &&
                    _snapshotsTaken < _maxSnapshots)
                {
                    // Each scope is snapshotted at most once.
                    s.Snapshotted = true;
                    _lastSnapshotAt = now;
                    _snapshotsTaken++;
                    if (_snapshotsTaken == _maxSnapshots)
                        _write($"{Stamp(now)} Wyszukiwanie zrzut lsof: " +
                               $"osiągnięto sufit {_maxSnapshots} zrzutów na przebieg — " +
                               "kolejne skoki FD bez zrzutu.");
                    snapshots.Add((s, fd - before));
                    // The break limits each tick to one snapshot, even when the cooldown is zero.
                    break;
                }
            }
        }
        // lsof runs outside the lock and is not awaited, so a slow lsof never holds up Sample or
        // Begin; SnapshotAsync logs its own failures.
        foreach (var (scope, jump) in snapshots)
            _ = SnapshotAsync(scope, jump, fd);
    }

    private async Task SnapshotAsync(Scope scope, int jump, int fd)
    {
        try
        {
            // No cancellation token is passed, so the snapshot runs until lsof returns.
            var output = await _lsof(CancellationToken.None);
            _write($"{Stamp(_now())} Wyszukiwanie zrzut lsof (skok FD +{jump} od startu, fd={fd}): " +
                   $"{scope.Describe()} {output}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation is logged by exception type name only.
            _write($"{Stamp(_now())} Wyszukiwanie zrzut lsof niedostępny: " +
                   $"{ex.GetType().Name} ({scope.Describe()})");
        }
    }

    private void End(Scope s)
    {
        lock (_lock)
        {
            _active.Remove(s);
            // Stopping the timer when the list empties means no sampling happens while nothing is
            // active.
            if (_active.Count == 0)
            {
                try { _timer?.Change(Timeout.Infinite, Timeout.Infinite); }
                catch (ObjectDisposedException) { }
            }
        }
        // The final descriptor count is read after the scope is removed and outside the lock.
        var after = _openFd();
        // The peak combines the sampled peak with the start and end readings, so even a scope that
        // no tick observed still gets a value. It is 0 only when all three readings are missing or
        // zero, and then it is logged as "?".
        var peak = Math.Max(s.FdPeak ?? 0, Math.Max(s.FdBefore ?? 0, after ?? 0));
        var end = _now();
        // Probe figures appear only for search scopes, and only when a PeerConnectionCounter was
        // supplied; each figure is the difference from the baseline captured in Begin.
        _write($"{Stamp(end)} Wyszukiwanie koniec: {s.Describe()} " +
               $"czas={(end - s.StartedAt).TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)}s " +
               $"fd_przed={Fd(s.FdBefore)} fd_szczyt={(peak == 0 ? "?" : peak.ToString(CultureInfo.InvariantCulture))} fd_po={Fd(after)} " +
               $"limit={(_fdLimit() is { } l ? l.ToString(CultureInfo.InvariantCulture) : "?")} " +
               $"szum=+{_noiseTotal() - s.NoiseBefore}" +
               (s.IsSearch ? $" aktywne_wyszukiwania_start={s.ActiveAtStart} aktywne_wyszukiwania_szczyt={s.ActivePeak}" : "") + " " +
               (s.Responses is { } r ? $"odpowiedzi={r.ToString(CultureInfo.InvariantCulture)} " : "") +
               (s.Files is { } f ? $"pliki={f.ToString(CultureInfo.InvariantCulture)} " : "") +
               (PeerProbes is { } p && s.IsSearch ? $"proby_polaczen=+{p.Total - s.ProbesBefore} " +
                $"proby_w_pobieraniu=+{p.InDownload - s.DownloadProbesBefore} " +
                $"proby_szczyt_na_s={p.PeakPerSecondSince(s.StartedAt)} " +
                $"fd_przy_probach_szczyt={p.PeakFdAtCallSince(s.StartedAt)} " +
                $"szum_timeouty=+{(_noiseTimeouts?.Invoke() ?? 0) - s.TimeoutsBefore} " : "") +
               $"kandydaci_po_filtrze={s.Candidates?.ToString(CultureInfo.InvariantCulture) ?? "?"}");
    }

    private static string Fd(int? v) => v?.ToString(CultureInfo.InvariantCulture) ?? "?";
    /// <summary>
    /// The UTC timestamp includes milliseconds and uses the invariant culture, so its format stays
    /// the same under any locale.
    /// </summary>
    private static string Stamp(DateTimeOffset t) => "at=" + t.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    public void Note(string text)
    {
        // The item id comes from the current async flow, and is "?" outside any item.
        _write($"{Stamp(_now())} Wyszukiwanie bramka: element={_currentItem.Value ?? "?"} {text}");
    }

    public void ServerNote(string text)
        => _write(Stamp(_now()) + " Soulseek serwer: " + text);
    /// <summary>
    /// Only the timer is released; any scopes still active are not ended.
    /// </summary>
    public void Dispose() => _timer?.Dispose();

    private sealed class Scope : ISearchScope
    {
        private readonly SearchTelemetry _owner;
        private readonly SearchScopeKind _kind;
        private readonly string _label;
        private readonly string _itemId;
        /// <summary>
        /// Dispose sets this atomically, so End runs once even if the scope is disposed twice or
        /// from two threads at once.
        /// </summary>
        private int _disposed;

        public Scope(SearchTelemetry owner, SearchScopeKind kind, string label, string itemId,
            int? fdBefore, long noiseBefore, DateTimeOffset startedAt, long probesBefore,
            long downloadProbesBefore, long timeoutsBefore)
        {
            _owner = owner;
            _kind = kind;
            _label = label;
            _itemId = itemId;
            FdBefore = fdBefore;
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
        public bool Snapshotted { get; set; }
        public int? Candidates { get; private set; }
        public int? Responses { get; private set; }
        public int? Files { get; private set; }
        /// <summary>
        /// Only Variant scopes count as searches for the concurrency figures and probe deltas.
        /// </summary>
        public bool IsSearch => _kind is SearchScopeKind.Variant;
        public int ActiveAtStart { get; set; }
        public int ActivePeak { get; set; }

        /// <summary>
        /// Item scopes print "zakres=element" followed by the label, unless the label is "element"
        /// itself; other kinds print the label as the variant.
        /// </summary>
        public string Describe() =>
            $"element={_itemId} " +
            (_kind is SearchScopeKind.Element ? $"zakres=element" + (_label == "element" ? "" : $" {_label}") : $"wariant={_label}");

        /// <summary>
        /// Values stored here show up in End's log line; fields never set are logged as "?" or left
        /// out.
        /// </summary>
        public void SetResult(int candidates, int? responses = null, int? files = null)
        {
            Candidates = candidates;
            Responses = responses;
            Files = files;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) is 0)
                _owner.End(this);
        }
    }
}
