/*
 * Decides for each socket passed to Check whether to refuse it. If the descriptor limit is known
 * and at least 4096, an estimate of open descriptors is compared against a percentage threshold.
 * The real count is re-read at most every 20 ms, and connections counted by PeerConnectionCounter
 * since that read are added to it. If the limit is unknown and the window budget is positive,
 * admitted attempts are counted in 120 one-second slots. Download-path connections bypass both
 * checks, and exceptions while measuring admit the connection.
 */
using System.Globalization;
using System.Net.Sockets;

namespace EvdaVo.HydraTION.Services;

using System.Diagnostics;

/// <summary>
/// Hamulec zalewu połączeń rejestru. Gdy limit deskryptorów procesu jest znany i nie mniejszy niż
/// <see cref="MinFdLimit"/>, odrzuca połączenia, gdy szacowana liczba otwartych deskryptorów
/// osiąga <see cref="FdPercent"/> procent limitu. Gdy limit nie jest znany, działa budżetem prób
/// połączeń w ruchomym oknie czasowym.
///
/// Połączenia zgłoszone w ścieżce pobrania są zawsze przepuszczane. Wewnętrzny błąd pomiaru
/// zawsze przepuszcza połączenie i jest liczony.
/// </summary>
public sealed class PeerAdmissionGate
{
    /// <summary>0 wyłącza hamulec.</summary>
    public PeerAdmissionGate(
        int fdPercent,
        PeerConnectionCounter counter,
        Func<int?> openFd,
        Func<ulong?> fdLimit,
        Func<TimeSpan>? clock = null,
        Action<string>? log = null,
        int windowBudget = 0)
    {
        FdPercent = fdPercent;
        _windowBudget = windowBudget;
        _counter = counter;
        _openFd = openFd;
        _fdLimit = fdLimit;
        // The default clock measures time elapsed since construction, so window seconds and read
        // timestamps start near zero.
        var origin = Stopwatch.GetTimestamp();
        _clock = clock ?? (() => Stopwatch.GetElapsedTime(origin));
        // A missing log becomes a no-op, so logging calls need no null checks.
        _log = log ?? (_ => { });
    }

    /// <summary>
    /// Pod tym limitem FD hamulec procentowy jest nieaktywny: próg leżałby pod zwykłym poziomem
    /// FD i odrzucałby wszystko.
    /// </summary>
    public const ulong MinFdLimit = 4096;
    /// <summary>
    /// Najmniejszy zalecany zapas deskryptorów między progiem a limitem FD.
    /// </summary>
    public const long MinMarginFd = 2048;

    /// <summary>
    /// Co ile co najwyżej odczytywana jest liczba otwartych deskryptorów; między odczytami jest
    /// szacowana z przyrostu połączeń.
    /// </summary>
    public static readonly TimeSpan FreshReadInterval = TimeSpan.FromMilliseconds(20);
    private const int WindowSeconds = 120;

    private readonly PeerConnectionCounter _counter;
    private readonly Func<int?> _openFd;
    private readonly Func<ulong?> _fdLimit;
    private readonly int _windowBudget;
    private readonly Func<TimeSpan> _clock;
    private readonly Action<string> _log;
    private readonly Lock _lock = new();
    /// <summary>
    /// Ring indexed by second modulo 120; each slot keeps its own second, so entries left from an
    /// earlier lap can be recognized and replaced.
    /// </summary>
    private readonly (long Second, int Count)[] _window = new (long, int)[WindowSeconds];

    private int? _threshold;
    // Migawka ostatniego odczytu deskryptorów i liczby połączeń w chwili odczytu.
    private int _fdAtRead;
    /// <summary>
    /// Counter Total at the last real read; later connections are added to the descriptor count
    /// read at that moment.
    /// </summary>
    private long _probesAtRead;
    private TimeSpan? _readAt;
    private TimeSpan? _lastFailureLog;
    private long _rejected;
    private long _failures;

    public int FdPercent { get; }
    /// <summary>Hamulec działa budżetem prób połączeń w oknie przy nieznanym limicie FD.</summary>
    public bool UsesWindow => _windowBudget > 0 && _fdLimit() is null;
    /// <summary>Co najmniej jeden hamulec (procentowy lub oknowy) jest aktywny.</summary>
    public bool Enabled => FdPercent > 0 || UsesWindow;
    public long Rejected => Interlocked.Read(ref _rejected);
    public long Failures => Interlocked.Read(ref _failures);

    public int? Threshold
    {
        get
        {
            if (_threshold is not null) return _threshold;
            // An unknown limit or one under 4096 returns null without caching, so the limit is
            // queried again on the next access.
            if (_fdLimit() is not { } limit || limit < MinFdLimit) return null;
            // The product is taken in 64 bits before dividing and clamped to int.MaxValue; e.g.
            // limit 65536 at 80 % gives 5242880 / 100 = 52428.
            _threshold = (int)Math.Min(int.MaxValue, (ulong)((long)limit * FdPercent) / 100);
            return _threshold;
        }
    }

    /// <summary>
    /// Przy hamulcu oknowym czeka, aż liczba prób połączeń w oknie spadnie do połowy budżetu;
    /// sprawdza co sekundę.
    /// </summary>
    public async Task WaitForRoomAsync(CancellationToken cancellationToken, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        if (!UsesWindow) return;
        delay ??= Task.Delay;

        // Waiting continues until attempts fall to half the budget, not merely under it; e.g.
        // budget 300 waits while more than 150 attempts remain.
        var halfBudget = _windowBudget / 2;
        var logged = false;
        int attempts;
        while ((attempts = AttemptsInWindow()) > halfBudget)
        {
            // The message is logged only on the first over-budget check of each wait.
            if (!logged)
                _log(string.Create(CultureInfo.InvariantCulture,
                    $"Wyszukiwanie czeka: {attempts} prób połączeń w ostatnich {WindowSeconds} s > {halfBudget} (połowa budżetu {_windowBudget})."));
            logged = true;
            // With the default Task.Delay, cancellation ends the wait by throwing.
            await delay(TimeSpan.FromSeconds(1), cancellationToken);
        }
    }

    /// <summary>Przepuszczone próby połączeń z ostatnich <see cref="WindowSeconds"/> sekund.</summary>
    public int AttemptsInWindow()
    {
        using var scope = _lock.EnterScope();
        var second = (long)_clock().TotalSeconds;
        return CountLocked(second);
    }

    private int CountLocked(long second)
    {
        var attempts = 0;
        foreach (var slot in _window)
            if (second - slot.Second < WindowSeconds) attempts += slot.Count;
        return attempts;
    }

    private bool WindowRejects()
    {
        using var scope = _lock.EnterScope();
        var second = (long)_clock().TotalSeconds;
        // The budget is checked before recording, so rejected attempts never fill the window;
        // download-path attempts skip the check but are still recorded.
        if (!_counter.InDownloadContext && CountLocked(second) >= _windowBudget) return true;
        ref var slot = ref _window[second % WindowSeconds];
        // A slot holding another second is from an earlier lap and restarts at 1; e.g. second 245
        // reuses slot 5 last written at second 125.
        slot = slot.Second == second ? (second, slot.Count + 1) : (second, 1);
        return false;
    }

    public string Describe()
    {
        // Window mode is described first because it can be active even when FdPercent is 0.
        if (UsesWindow)
            return string.Create(CultureInfo.InvariantCulture,
                $"bramka odrzucania WŁ. (limit deskryptorów nieznany: budżet {_windowBudget} prób połączeń na {WindowSeconds} s, kolejne wyszukiwanie czeka na połowę; przepuszczane: nasze połączenia wychodzące w pobraniu; czekanie przed wariantem wg FD nieaktywne)");
        if (!Enabled) return "bramka odrzucania wył.";
        string? note;
        if (_fdLimit() is not { } limit)
            note = "bramka odrzucania NIEAKTYWNA (limit deskryptorów nieznany, budżet prób wyłączony)";
        else if (limit < MinFdLimit)
            note = $"bramka odrzucania NIEAKTYWNA — UWAGA: limit FD {limit.ToString(CultureInfo.InvariantCulture)} < {MinFdLimit.ToString(CultureInfo.InvariantCulture)} " +
                   $"(próg {FdPercent}% leżałby pod zwykłym poziomem FD i odrzucał wszystko; podnieś limit plików)";
        else
        {
            note = $"bramka odrzucania WŁ. (próg {FdPercent}% limitu FD" +
                   (Threshold is { } t ? " = " + t.ToString(CultureInfo.InvariantCulture) : "");
            if (Threshold is { } threshold)
            {
                // Margin is the descriptors between threshold and limit; e.g. limit 4096 at 80 %
                // gives threshold 3276 and margin 820, below 2048, so the warning is appended.
                var margin = (long)limit - threshold;
                note += ", margines " + margin.ToString(CultureInfo.InvariantCulture) + " FD poza hakiem";
                if (margin < MinMarginFd)
                    note += " — UWAGA: margines < " + MinMarginFd.ToString(CultureInfo.InvariantCulture);
            }
            note += ", przepuszczane: nasze połączenia wychodzące w pobraniu; transfer pliku poza hakiem)";
        }
        return note;
    }

    public void Check(Socket socket)
    {
        if (!Enabled) return;
        bool reject;
        // Any exception while deciding is counted and logged and the socket is admitted, so
        // measurement faults never refuse connections.
        try { reject = ShouldReject(); }
        catch (Exception ex)
        {
            Interlocked.Increment(ref _failures);
            LogFailure(ex);
            return;
        }
        if (!reject) return;

        Interlocked.Increment(ref _rejected);
        // The socket is disposed before throwing so the refused connection holds no descriptor;
        // disposal errors are swallowed so the rejection exception still reaches the caller.
        try { socket.Dispose(); } catch { }
        throw new PeerAdmissionRejectedException();
    }

    private bool ShouldReject()
    {
        // Window mode applies whenever the limit is unknown and the budget is positive, regardless
        // of FdPercent.
        if (UsesWindow) return WindowRejects();

        if (_counter.InDownloadContext) return false;
        // Without a threshold the percentage check is inactive and every connection is admitted.
        if (Threshold is not { } threshold) return false;

        using var scope = _lock.EnterScope();
        var now = _clock();
        var total = _counter.Total;
        // A real read happens on first use, once 20 ms have passed, or when the clock has gone
        // backwards; otherwise the previous snapshot is reused.
        if (_readAt is not { } readAt
            || (now - readAt >= FreshReadInterval || now < readAt))
        {
            // If the descriptor count is unavailable, the connection is admitted and the previous
            // snapshot is kept.
            if (_openFd() is not { } fd) return false;
            _fdAtRead = fd;
            _probesAtRead = total;
            _readAt = now;
        }

        // Each connection counted since the read is assumed to add one descriptor; e.g. 3000 read
        // plus 40 new connections estimates 3040.
        var estimated = _fdAtRead + (total - _probesAtRead);
        return estimated >= threshold;
    }

    private void LogFailure(Exception ex)
    {
        // The whole logging path is wrapped, so neither a failing clock nor a failing log callback
        // can escape into Check.
        try
        {
            var now = _clock();
            using (var scope = _lock.EnterScope())
            {
                // A failure is logged at most once per minute; if the clock has moved backwards,
                // the next failure logs at once.
                if (_lastFailureLog is { } last && now < last + FailureLogInterval && now >= last) return;
                _lastFailureLog = now;
            }
            _log($"Bramka połączeń: błąd wewnętrzny ({ex.GetType().Name}) — połączenie przepuszczone; błędów od startu: {Failures.ToString(CultureInfo.InvariantCulture)}.");
        }
        catch { }
    }

    private static readonly TimeSpan FailureLogInterval = TimeSpan.FromMinutes(1);
}
