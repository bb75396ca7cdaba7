using Microsoft.Extensions.Logging.Abstractions;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Automatyczne sprawdzanie playlist sesji. Co skonfigurowaną liczbę godzin sprawdza ponownie każdą
/// sesję, która ma zapisany link do playlisty. Błąd jednej sesji nie przerywa obiegu. Przy kilku
/// błędach dochodzi podsumowanie.
/// </summary>
public sealed class PlaylistCheckScheduler : SupervisedBackgroundService
{
    private readonly SessionCatalog _catalog;
    private readonly Func<string, CancellationToken, Task<PlaylistUpdateResult>> _update;
    private readonly Action<string> _log;
    private readonly Func<int?> _intervalHours;
    private readonly ILogger<PlaylistCheckScheduler> _logger;
    private readonly TimeSpan _idlePoll;
    private readonly Func<string, bool> _allowUnit;

    public PlaylistCheckScheduler(SessionCatalog catalog, Func<string, CancellationToken, Task<PlaylistUpdateResult>> update,
                                  Action<string> log, Func<int?> intervalHours, ILogger<PlaylistCheckScheduler> logger,
                                  TimeSpan? idlePoll = null, ErrorJournal? journal = null, Func<string, bool>? allowUnit = null)
        : base(journal)
    {
        _catalog = catalog; _update = update; _log = log; _intervalHours = intervalHours; _logger = logger;
        _allowUnit = allowUnit ?? (_ => true);
        _idlePoll = idlePoll ?? TimeSpan.FromMinutes(1);
    }

    protected override string FeatureName => "automatyczne sprawdzanie playlist";

    protected override async Task RunAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try { await RunCycleAsync(stoppingToken); }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Błąd cyklu nie może zatrzymać usługi: zapisz go i spróbuj ponownie po krótkiej przerwie.
                    var line = "Harmonogram sprawdzania playlist: błąd cyklu — " + exception.GetBaseException().Message;
                    _log(line); _logger.LogError(exception, "{Line}", line);
                    Journal?.Observe(exception, "usługa tła: " + ServiceName + " (cykl)");
                    // The pause stops a failure that repeats every cycle from looping without
                    // delay.
                    await Task.Delay(_idlePoll, stoppingToken);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    // Jeden obieg. Bez interwału (0 albo pusty) krótka pauza, po której ustawienie jest czytane
    // ponownie. Z interwałem usługa śpi tyle godzin i sprawdza wszystkie sesje, o ile ustawienie
    // nadal jest włączone.
    private async Task RunCycleAsync(CancellationToken stoppingToken)
    {
        var hours = _intervalHours();
        // Null, zero and negative values all mean disabled; the setting is read again after
        // _idlePoll, one minute by default.
        if (hours is not > 0) { await Task.Delay(_idlePoll, stoppingToken); return; }
        await Task.Delay(TimeSpan.FromHours(hours.Value), stoppingToken);
        // The setting is read again after the long sleep so that turning it off in the meantime
        // skips the check.
        if (_intervalHours() is > 0) await CheckAllAsync(stoppingToken);
    }

    public async Task CheckAllAsync(CancellationToken ct)
    {
        var failures = new List<Exception>(); var checkedCount = 0;
        foreach (var session in _catalog.ListSessions().Where(s => s.PlaylistUrl != null))
        {
            ct.ThrowIfCancellationRequested();
            // The gate is checked for each session, so pausing it partway through skips the rest;
            // skipped sessions are not counted in checkedCount.
            if (!_allowUnit("PlaylistCheckScheduler.Check")) continue; // jednostka wstrzymana — sesja pominięta
            checkedCount++;
            try
            {
                var result = await _update(session.Name, ct);
                var line = $"Sprawdzenie playlisty „{session.Name}”: nowe {result.New}, fantomy {result.Phantoms} (świeżo wykryte {result.NewPhantoms}).";
                _log(line); _logger.LogInformation("{Line}", line);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Błąd jednej sesji nie przerywa obiegu.
                var line = $"Sprawdzenie playlisty „{session.Name}” nie powiodło się: {exception.GetBaseException().Message}";
                _log(line); _logger.LogWarning("{Line}", line);
                failures.Add(exception);
            }
        }
        if (failures.Count == 0) return;
        if (failures.Count > 1)
        {
            // Przy wielu błędach dodatkowe podsumowanie.
            var summary = $"Sprawdzenie playlist: nie powiodło się {failures.Count} z {checkedCount}.";
            _log(summary); _logger.LogWarning("{Line}", summary);
        }
        foreach (var exception in failures)
        {
            // Błędy idą do dziennika awarii po kolei, aż dziennik przyjmie jeden z nich.
            if (Journal?.Observe(exception, "usługa tła: " + ServiceName + " (sprawdzenie playlisty)") != null) break;
        }
    }
}
