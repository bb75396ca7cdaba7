using System.Diagnostics;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Pilnuje limitu otwartych plików procesu. Co 30 s czyta liczbę otwartych deskryptorów
/// (<see cref="FileDescriptorLimit.OpenCount"/>) i miękki limit. Loguje je razem z liczbą wątków
/// (<see cref="ThreadCounts"/>). Od 80% limitu ostrzega w logu kolejki. Przy pierwszym przekroczeniu
/// każdego progu dołącza zrzut <c>lsof</c> własnego procesu. Każdy obieg zapisuje też heartbeat
/// do historii awarii (<see cref="ErrorJournal.Heartbeat"/>).
/// </summary>
public sealed class FileDescriptorWatchdog : SupervisedBackgroundService
{
    private readonly QueueHost _queue;
    private readonly ILogger<FileDescriptorWatchdog> _logger;
    private const int WatchdogIntervalSeconds = 30;
    private const int WatchdogWarnThresholdPercent = 80;

    // Progi zrzutu lsof: procentowe i bezwzględne (liczba FD). Zrzut wykonuje się przy
    // pierwszym przekroczeniu danego progu, nie częściej.
    private static readonly int[] SnapshotThresholdsPercent = [50, 80];
    private static readonly int[] SnapshotThresholdsAbsolute = [1000, 2000];
    private readonly HashSet<string> _snapshotsTaken = [];

    public FileDescriptorWatchdog(QueueHost queue, ILogger<FileDescriptorWatchdog> logger, ErrorJournal journal)
        : base(journal) { _queue = queue; _logger = logger; }

    protected override string FeatureName => "ostrzeganie o limicie otwartych plików";

    protected override async Task RunAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Limit wątków na proces (kern.num_taskthreads): {Limit}", SystemSnapshot.TaskThreadsLimit()?.ToString() ?? "?");
        Heartbeat();
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(WatchdogIntervalSeconds));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            Heartbeat();
            // A missing reading or a zero soft limit skips the whole tick, so no division by zero
            // and no snapshot on unknown data.
            if (FileDescriptorLimit.OpenCount() is not { } open || FileDescriptorLimit.SoftLimit() is not { } soft || soft == 0) continue;
            // Widening to 100L before the multiply keeps open*100 from overflowing int; e.g. 1700
            // open of a 2048 soft limit gives 170000/2048 = 83%.
            var percent = (int)((ulong)(open * 100L) / soft);
            var threads = ThreadCounts.Read();
            _logger.LogInformation("Deskryptory plików: {Open}/{Soft} ({Percent}%), wątki: proces {Threads}, pula {Pool} (oczekujące zadania {Pending})",
                open, soft, percent, threads.Process?.ToString() ?? "?", threads.ThreadPool, threads.PendingWorkItems);
            if (percent >= WatchdogWarnThresholdPercent)
                _queue.Log($"Deskryptory plików: {open}/{soft} ({percent}%) — zbliżamy się do limitu.");
            // The keys are marked as taken before the snapshot runs, so a failed or cancelled lsof
            // still never repeats that threshold.
            var keys = SnapshotKeysToTake(open, percent, _snapshotsTaken);
            if (await TakeSnapshotOnceAsync(keys, SnapshotAsync, stoppingToken) is { } summary)
            {
                // Several thresholds can cross in one tick, e.g. 50% and 1000 FD together; they
                // share a single lsof run.
                var crossed = string.Join(", ", keys);
                _logger.LogWarning("Deskryptory plików {Open} ({Percent}%, próg {Threshold}), wątki: proces {Threads}, pula {Pool} — zrzut lsof: {Summary}",
                    open, percent, crossed, threads.Process?.ToString() ?? "?", threads.ThreadPool, summary);
                _queue.Log($"Deskryptory plików {open} ({percent}%) — zrzut lsof: {summary}");
            }
        }
    }

    /// <summary>
    /// Zwraca progi z <see cref="SnapshotThresholdsPercent"/> i <see cref="SnapshotThresholdsAbsolute"/>,
    /// które bieżący stan przekroczył, a których dotąd nie zrzucano. Przy okazji dodaje je do
    /// <paramref name="taken"/>, więc każdy próg zadziała raz na życie usługi.
    /// </summary>
    internal static List<string> SnapshotKeysToTake(int open, int percent, HashSet<string> taken)
    {
        var keys = new List<string>();
        foreach (var threshold in SnapshotThresholdsPercent)
            if (percent >= threshold && taken.Add($"{threshold}%")) keys.Add($"{threshold}%");
        foreach (var threshold in SnapshotThresholdsAbsolute)
            if (open >= threshold && taken.Add($"{threshold} FD")) keys.Add($"{threshold} FD");
        return keys;
    }

    /// <summary>Nie-null tylko gdy coś się przekroczyło — wtedy zrzut się wykonuje; inaczej <c>null</c> i zrzut jest pomijany.</summary>
    internal static async Task<string?> TakeSnapshotOnceAsync(IReadOnlyCollection<string> keys, Func<CancellationToken, Task<string>> snapshot, CancellationToken ct)
    {
        // An empty key list means lsof never starts, so a normal tick costs no child process.
        if (keys.Count == 0) return null;
        return await snapshot(ct);
    }

    // Stan procesu trafia do historii awarii razem z ostatnimi 20 liniami logu kolejki.
    private void Heartbeat()
    {
        var journal = Journal;
        if (journal == null) return;
        // Journal is re-read here even though the local copy was checked; the local is what the
        // null check covers.
        var sample = SystemSnapshot.Capture(Journal!.DataRoot, _queue);
        journal.Heartbeat(sample, [.. _queue.Snapshot().Log.TakeLast(20)]);
    }

    /// <summary>
    /// Zrzut <c>lsof</c> własnego procesu do jednej linii (zob. <see cref="SummarizeLsof"/>).
    /// Gdy <c>lsof</c> nie da się uruchomić, zwraca opis błędu.
    /// </summary>
    internal static async Task<string> SnapshotAsync(CancellationToken ct)
    {
        try
        {
            var psi = new ProcessStartInfo("/usr/sbin/lsof") { ArgumentList = { "-nP", "-p", Environment.ProcessId.ToString() } };
            var result = await ExternalProcess.RunAsync(psi, ct);
            return SummarizeLsof(result.Stdout);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return "lsof niedostępny: " + exception.Message;
        }
    }

    /// <summary>
    /// Agregaty z wyjścia <c>lsof</c>:
    /// <list type="bullet">
    /// <item>liczba deskryptorów według typu,</item>
    /// <item>trzy najczęstsze katalogi otwartych plików,</item>
    /// <item>trzy najczęstsze klucze gniazd IPv4/IPv6 (zob. <see cref="PortOf"/>).</item>
    /// </list>
    /// </summary>
    public static string SummarizeLsof(string lsofOutput)
    {
        // Skip(1) drops the lsof header row; rows are split on runs of spaces, so column indexes
        // assume the default lsof layout.
        var lines = lsofOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1)
            .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(c => c.Length >= 5 && c[3].Length > 0 && char.IsDigit(c[3][0])) // tylko FD liczbowe (np. "55u", "1a", "0r"); pomija cwd, txt, mem itp.
            .ToList();
        var byType = lines.GroupBy(c => c[4]).OrderByDescending(g => g.Count()).Select(g => $"{g.Key}={g.Count()}");
        // The path can hold spaces, so columns from index 8 onward are joined back together before
        // taking the directory.
        var dirs = lines.Where(c => c.Length >= 9 && (c[4] == "REG" || c[4] == "DIR")) // ścieżka pliku = wszystko po kolumnie NODE
            .GroupBy(c => Path.GetDirectoryName(string.Join(' ', c.Skip(8))) ?? "?").OrderByDescending(g => g.Count()).Take(3).Select(g => $"{g.Key} ({g.Count()})");
        var sockets = lines.Where(c => c.Length >= 9 && (c[4] == "IPv4" || c[4] == "IPv6")).GroupBy(c => PortOf(string.Join(' ', c.Skip(8)))).OrderByDescending(g => g.Count()).Take(3).Select(g => $"{g.Key} ({g.Count()})");
        return $"razem {lines.Count}: {string.Join(", ", byType)} | katalogi: {string.Join("; ", dirs)} | gniazda: {string.Join("; ", sockets)}";
    }

    /// <summary>
    /// Klucz grupowania gniazda z kolumny NAME <c>lsof</c>. Bierze adres z pierwszego słowa; przy
    /// połączeniu jest to adres po strzałce. Odcina z niego część od ostatniego dwukropka i dokleja
    /// resztę kolumny, np. stan połączenia.
    /// </summary>
    internal static string PortOf(string name)
    {
        var parts = name.Split(' ', 2);
        // For "a:1->b:2 (ESTABLISHED)" the remote side "b:2" is used; a listening socket with no
        // arrow keeps its only address.
        var endpoint = parts[0].Split("->").Last();
        var colon = endpoint.LastIndexOf(':');
        // colon > 0 leaves an endpoint that starts with a colon, or has none, unchanged.
        var port = colon > 0 ? endpoint[..colon] : endpoint;
        return parts.Length > 1 ? port + " " + parts[1] : port;
    }
}
