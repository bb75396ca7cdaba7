/*
 * Runs the prefix migration in the background, at most one run at a time, and reports its progress
 * and outcome to the panel. Start launches RunAsync on the thread pool with a fresh cancellation
 * token. The migration's progress callback writes the counters under _gate, and Status and Cancel
 * read that state or signal the token under the same lock. When a journal reports that this node
 * doesn't own the data root, Status and Start return a fixed idle status and never launch a run. A
 * finished run's report is kept and shown only while idle.
 */
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>Stan migracji prefiksów widziany przez panel.</summary>
public sealed record PrefixStatus(bool Running, int Done, int Total, bool Stopping, int Renameable, string ListFolder,
    PrefixReport? Report);

/// <summary>Jednorazowe dopisanie prefiksu artysty do starszych plików z przeszukiwarki.
/// Celowo NIE uruchamia się przy starcie — dopisanie prefiksu zmienia nazwę pliku, a tym samym
/// znacznik tożsamości (#(nr) fm | A | T), którego inne narzędzia mogą już używać. To musi
/// wymagać świadomego kliknięcia właściciela, np. z Narzędzi ⚙.
/// Operacja jest idempotentna: ponowne uruchomienie po przerwaniu najwyżej nic nie znajdzie więcej —
/// każdy plik, co do którego mamy punkty odniesienia, jest poza nią.
/// Decyzje o pominięciu trafiają do RAPORTU, nie tylko do pliku tekstowego: plik mógł pójść na stos,
/// monitor działać z dysku roboczego, a zapis zasilić dwa sterowniki naraz. Właściciel musi to widzieć
/// z tego miejsca, które służy do wyzwalania migracji, nie po grzebaniu w katalogach.</summary>
public sealed class PrefixMigrationHost
{
    private readonly PrefixMigration _migration;
    private readonly Func<IReadOnlyList<string>> _sessionDirectories;
    private readonly ILogger _logger;
    // Wyjątek migracji trafia do dziennika i do raportu, a nie tylko do loggera.
    private readonly ErrorJournal? _journal;

    /// <summary>
    /// Guards _stop, _run, _done, _total and _report, which are written both by request threads and
    /// by the background run.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Assigned only in Start and read only while Running or right after Start assigns it, so the
    /// null placeholder is never dereferenced.
    /// </summary>
    private CancellationTokenSource _stop = null!;
    private Task _run = Task.CompletedTask;
    private int _done;
    private int _total;
    private PrefixReport? _report;

    public PrefixMigrationHost(PrefixMigration migration, Func<IReadOnlyList<string>> sessionDirectories,
        ILogger logger, ErrorJournal? journal = null)
    {
        _migration = migration; _sessionDirectories = sessionDirectories; _logger = logger; _journal = journal;
        _run = Task.CompletedTask;
    }

    /// <summary>
    /// The initial completed task means the host counts as idle until the first Start.
    /// </summary>
    private bool Running => !_run.IsCompleted;

    /// <summary>Drugi węzeł. Migracja przepisuje nazwy plików — operacja, której druga instancja na tym samym
    /// katalogu danych nie może zobaczyć jako „nie moja”, i która dlatego NIE startuje.</summary>
    private PrefixStatus? NotOwner
    {
        get
        {
            var journal = _journal;
            // Without a journal the node is treated as the owner and nothing is blocked.
            return journal is null || journal.OwnsDataRoot
                ? null
                : new PrefixStatus(false, 0, 0, false, 0, _migration.ListFolder, null);
        }
    }

    /// <summary>Zadanie bieżącej lub ostatniej migracji, żeby można było na nie poczekać.</summary>
    internal Task Finished { get { lock (_gate) return _run; } }
    public PrefixStatus Status()
    {
        if (NotOwner is { } blocked) return blocked;
        lock (_gate)
            if (Running)
                return new(true, _done, _total, _stop.IsCancellationRequested, 0, _migration.ListFolder, null);

        // The scan runs outside the lock, so a slow directory walk never holds up the progress
        // callback.
        PrefixScan scan = _migration.Scan(_sessionDirectories()); // każde żądanie strony; inaczej odświeżenie panelu niewidoczne
        // Running is checked again because a run may have started since the first lock; in that
        // case the renameable count and the report are withheld as 0 and null.
        lock (_gate)
            return new PrefixStatus(Running, _done, _total, false, Running ? 0 : scan.Renameable, _migration.ListFolder,
                Running ? null : _report);
    }

    public PrefixStatus Start()
    {
        if (NotOwner is { } blocked) return blocked;
        lock (_gate)
        {
            if (!Running)
            {
                // Clearing these first keeps the previous run's numbers and report out of the new
                // run's status.
                _done = 0; _total = 0; _report = null;
                _stop = new CancellationTokenSource();
                CancellationToken stop = _stop.Token;
                _run = Task.Run(() => RunAsync(stop));
            }
            // A Start while a run is already going launches nothing and just returns that run's
            // progress.
            return new(Running, _done, _total, _stop.IsCancellationRequested, 0, _migration.ListFolder,
                Running ? null : _report);
        }
    }

    public PrefixStatus Cancel()
    {
        // This only signals the token; the run ends when the migration observes it, and until then
        // Status reports Stopping as true.
        lock (_gate) { if (Running) _stop.Cancel(); }
        return Status();
    }

    private async Task RunAsync(CancellationToken stop)
    {
        PrefixReport report;
        try
        {
            report = await _migration.RunAsync(_sessionDirectories(),
                (done, total) => { lock (_gate) { _done = done; _total = total; } }, stop);
        }
        catch (Exception ex)
        {
            _journal?.Record(ex, "prefix-migration", "wyjatek", null, null, false, false);
            _logger.LogError(ex, "prefix_migration_aborted");
            // A failed run gets a report that keeps the total reached so far, with zero renamed
            // and zero skipped and the exception message as its error.
            lock (_gate)
                report = new PrefixReport(_total, 0, 0, Cancelled: false, NothingSaved: false, Manifest: null,
                    Error: ex.Message, Items: []);
        }

        _logger.LogWarning(
            "prefix_migration total={Total} renamed={Renamed} skipped={Skipped} cancelled={Cancelled} nothingSaved={NothingSaved} list={List} error={Error}",
            report.Total, report.Renamed, report.Skipped, report.Cancelled, report.NothingSaved, report.Manifest, report.Error);
        // Każda pozycja raportu osobno do dziennika, nie tylko licznik {Skipped}.
        foreach (PrefixItem item in report.Items)
            _logger.LogWarning("prefix_migration_item reason={Reason} session={Session} track={Track}",
                item.Reason, item.Session, item.Name);
        // The report is stored before the task completes, so it is already in place once Running
        // turns false.
        lock (_gate) _report = report;
    }
}
