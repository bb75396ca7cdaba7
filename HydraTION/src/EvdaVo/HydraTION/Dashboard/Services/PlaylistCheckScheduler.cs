/*
 * Runs a supervised background loop that rechecks every session that has a playlist link, using
 * the injected update delegate. RunAsync repeats RunCycleAsync until stopping. Each cycle reads
 * intervalHours, sleeps either the idle poll or the full interval, and rereads the setting before
 * it calls CheckAllAsync. CheckAllAsync asks the subscription gate before each session, logs every
 * result, and collects failures so that one bad playlist does not end the batch. Cycle errors go
 * through ReportCycleError to the journal and the logs, followed by an idle-poll pause.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Automatic playlist verification — once per period in hours, with 0 meaning off. Each
/// cycle sleeps the whole interval FIRST and only then checks every session with a Spotify link: a fresh
/// service never verifies at startup. Interval 0 means the switch is off; the loop then re-checks once
/// per idle poll and picks a changed value up. A single failing playlist does not stop the cycle; results
/// go to the log callback and the service log, failures to the error journal.
/// </summary>
public sealed class PlaylistCheckScheduler : SupervisedBackgroundService
{
    private readonly SessionCatalog catalog;
    /// <summary>
    /// Performs the recheck for one session name. Its returned counts fill the per-playlist log
    /// line.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<PlaylistUpdateResult>> update;
    private readonly Action<string> log;
    /// <summary>
    /// Read at the start of each cycle and again after the sleep, so a changed value takes effect
    /// without a restart.
    /// </summary>
    private readonly Func<int?> intervalHours;
    private readonly ILogger<PlaylistCheckScheduler> logger;
    private readonly Action<string, string?>? logLinked;
    /// <summary>
    /// Defaults to one minute. It is also the pause after a failed cycle.
    /// </summary>
    private readonly TimeSpan idlePoll;
    private readonly Func<string, bool> _allowUnit;

    /// <summary>
    /// <paramref name="allowUnit"/> is the subscription gate consulted before each playlist check;
    /// it is required.
    /// </summary>
    public PlaylistCheckScheduler(SessionCatalog catalog, Func<string, CancellationToken, Task<PlaylistUpdateResult>> update,
        Action<string> log, Func<int?> intervalHours, ILogger<PlaylistCheckScheduler> logger,
        TimeSpan? idlePoll = null, ErrorJournal? journal = null, Func<string, bool>? allowUnit = null,
        Action<string, string?>? logLinked = null) : base(journal)
    {
        this.catalog = catalog;
        this.update = update;
        this.log = log;
        this.intervalHours = intervalHours;
        this.logger = logger;
        this.logLinked = logLinked;
        // A missing gate fails at construction rather than at the first check.
        _allowUnit = allowUnit ?? throw new ArgumentNullException(
            nameof(allowUnit), "PlaylistCheckScheduler wymaga bramki subskrypcji (allowUnit).");
        this.idlePoll = idlePoll ?? TimeSpan.FromMinutes(1);
    }

    protected override string FeatureName => "automatyczne sprawdzanie playlist";

    protected override async Task RunAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // A failed cycle is reported and followed by an idle-poll pause, so a lasting
                // fault repeats at the idle-poll rate instead of spinning.
                try { await RunCycleAsync(stoppingToken); }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    ReportCycleError(e);
                    await Task.Delay(idlePoll, stoppingToken);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// One cycle: when switched off, wait one idle poll; otherwise sleep the interval and check all
    /// playlists if the switch is still on.
    /// </summary>
    private async Task RunCycleAsync(CancellationToken stoppingToken)
    {
        var interval = intervalHours();
        // Null, zero and negative values all mean off. For example, 0 waits one idle poll and
        // returns.
        if (interval is null or <= 0)
        {
            await Task.Delay(idlePoll, stoppingToken); // off — pick a changed limit up within a minute
            return;
        }
        // For example, a value of 6 sleeps six hours before the first check.
        await Task.Delay(TimeSpan.FromHours(interval.Value), stoppingToken);
        // Reread after the sleep, so switching off during the wait skips this check.
        if (intervalHours() is > 0)
            await CheckAllAsync(stoppingToken);
    }

    /// <summary>Verifies every session with a Spotify playlist link; one playlist failing does not stop the rest.</summary>
    public async Task CheckAllAsync(CancellationToken ct)
    {
        // Collect failures instead of throwing them into the cycle: the cycle runs in full and the
        // batch is reported once.
        var failures = new List<Exception>();
        var checkedCount = 0;
        // Only sessions with a PlaylistUrl are visited.
        foreach (var session in catalog.ListSessions(false).Where(s => s.PlaylistUrl is not null))
        {
            // Cancellation propagates out, unlike the other failures.
            ct.ThrowIfCancellationRequested();
            // Subscription gate per unit: a subscription stopped mid-cycle skips the remaining playlists.
            if (!_allowUnit("PlaylistCheckScheduler.Check"))
                continue;
            // Counts only the sessions the gate allowed, and serves as the denominator of the
            // summary, for example 2 of 5.
            checkedCount++;
            try
            {
                var result = await update(session.Name, ct);
                var line = $"Sprawdzenie playlisty „{session.Name}”: nowe {result.New}, fantomy {result.Phantoms} (świeżo wykryte {result.NewPhantoms}).";
                log(line);
                logger.LogInformation("{Line}", line);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // GetBaseException supplies the innermost cause's message.
                var line = "Sprawdzenie playlisty „" + session.Name + "” nie powiodło się: " + e.GetBaseException().Message;
                log(line);
                logger.LogWarning("{Line}", line);
                failures.Add(e);
            }
        }
        if (failures.Count == 0) return;
        // The summary is written only for two or more failures, since a single failure already has
        // its own line.
        if (failures.Count > 1)
        {
            var line = $"Sprawdzenie playlist: nie powiodło się {failures.Count} z {checkedCount}.";
            log(line);
            logger.LogWarning("{Line}", line);
        }
        // Stops at the first failure for which the journal returns an occurrence, so a batch
        // yields at most one journal entry. Without a journal, the loop just runs through.
        foreach (var e in failures)
            if (Journal?.Observe(e, "usługa tła: " + ServiceName + " (sprawdzenie playlisty)") is not null) break;
    }

    internal void ReportCycleError(Exception ex)
    {
        var line = "Harmonogram sprawdzania playlist: błąd cyklu — " + ex.GetBaseException().Message;
        var occurrence = Journal?.Observe(ex, "usługa tła: " + ServiceName + " (cykl)");
        // With logLinked, the line is tied to the journal occurrence id, which may be null.
        if (logLinked is not null) logLinked(line, occurrence?.Id);
        else log(line);
        logger.LogError(ex, "{Line}", line);
    }
}
