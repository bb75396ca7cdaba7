using System.Collections.Concurrent;
using System.Text;
using EvdaVo.License.Core;

namespace EvdaVo.License.Client;

/// <summary>
/// Licznik „co by zablokowało", per klasa kosztu. Z katalogiem stanu zapisuje się okresowo
/// do pliku observe.{appName}.log przy kolejnych zliczeniach.
/// </summary>
public sealed class ObserveCounters
{
    /// <summary>Licznik tylko w pamięci, bez zapisu do pliku.</summary>
    public ObserveCounters() { }

    /// <param name="directory">Katalog stanu licencji; null = tylko pamięć.</param>
    /// <param name="appName">Zasięg pliku observe.{appName}.log.</param>
    public ObserveCounters(LicenseDirectory? directory, string? appName, TimeProvider time)
    {
        _directory = directory;
        _file = LicenseDirectory.ObserveLogFileFor(appName);
        _time = time;
        // Starting the clock at construction means the first file write waits a full interval
        // after the first count.
        _lastFlushTicks = time.GetUtcNow().UtcTicks;
    }

    /// <summary>Minimalny odstęp między zapisami pliku.</summary>
    public static readonly TimeSpan FlushInterval = TimeSpan.FromMinutes(1);

    private readonly LicenseDirectory? _directory;
    private readonly string? _file;
    private readonly TimeProvider _time = TimeProvider.System;
    private long _lastFlushTicks;

    /// <summary>Plik observe.*.log, do którego zapisywane są liczniki (null = tylko pamięć).</summary>
    public string? LogFile => _file;

    /// <summary>
    /// Keyed by class; each update swaps a whole (Total, WouldBlock) pair, so the two values change
    /// together.
    /// </summary>
    private readonly ConcurrentDictionary<OperationClass, (long Total, long WouldBlock)> _counts = new();

    /// <summary>Zlicza przebieg klasy i ewentualną blokadę; zapisuje plik, gdy minął interwał.</summary>
    public void Count(OperationClass operation, bool wouldBlock)
    {
        // The update delegate may run more than once under contention; it is pure, so retries do
        // not double count.
        _counts.AddOrUpdate(operation,
            _ => (1, wouldBlock ? 1L : 0L),
            (_, c) => (c.Total + 1, c.WouldBlock + (wouldBlock ? 1 : 0)));
        FlushIfDue();
    }

    /// <summary>Stan licznika klasy.</summary>
    public (long Total, long WouldBlock) Get(OperationClass operation)
        => _counts.GetValueOrDefault(operation);

    /// <summary>
    /// Wyrenderowany plik observe, po jednej linii per klasa:
    /// <c>class=&lt;OperationClass&gt; total=&lt;przebiegi&gt; would_block=&lt;blokady&gt;</c>
    /// </summary>
    public string Render()
    {
        var sb = new StringBuilder();
        // Ordered by class so the file's line order does not depend on dictionary order.
        foreach (var (operation, (total, wouldBlock)) in _counts.OrderBy(p => p.Key))
            sb.Append("class=").Append(operation).Append(" total=").Append(total)
              .Append(" would_block=").Append(wouldBlock).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// Zrzuca licznik do pliku (atomic write). Best-effort: awaria zapisu nie zjada zliczeń ani nie podbija.
    /// </summary>
    public void Flush()
    {
        // Memory-only counters never touch the disk.
        if (_directory is null || _file is null)
            return;
        try
        {
            // Only IO and access errors are swallowed; the counts stay in memory and the next due
            // flush writes them again.
            _directory.WriteAtomic(_file, Encoding.UTF8.GetBytes(Render()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // best-effort
        }
    }

    private void FlushIfDue()
    {
        // CAS zapewnia jeden flush naraz mimo współbieżnych zliczeń.
        if (_directory is null)
            return;
        var now = _time.GetUtcNow().UtcTicks;
        var last = Interlocked.Read(ref _lastFlushTicks);
        // Only the caller that swaps in its own timestamp flushes; others seeing the same stale
        // value skip it. Example: with the last flush at 12:00:00, counts at 12:01:05 on two
        // threads give one write.
        if (now - last >= FlushInterval.Ticks && Interlocked.CompareExchange(ref _lastFlushTicks, now, last) == last)
            Flush();
    }
}
