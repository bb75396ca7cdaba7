using System.Collections.Generic;
using Microsoft.Extensions.Hosting;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Usługa tła, która nie może zginąć po cichu.
///
/// Usługa nie podłącza pętli prosto pod BackgroundService —
/// robi to <c>SupervisedBackgroundService</c>, który zamiast cichego skonania:
/// 1. wpisuje awarię do dziennika awarii (`ErrorJournal.Record`),
/// 2. zgłasza stan <c>restart</c> usługi,
/// 3. stawia pętlę na nogi z opóźnieniem (backoff, sufit 5 min).
///
/// Pięć awarii w ciągu godziny to już nie chwilowy kłopot. Wtedy usługa
/// zgłasza stan <c>wyłączona</c>, zapisuje to do dziennika awarii
/// (`usluga-wylaczona`) i ustawia <c>NextAttemptAt</c> na czas
/// <see cref="RetryAfterGivingUp"/> z przodu, po którym próbuje ponownie.
/// </summary>
public abstract class SupervisedBackgroundService : BackgroundService
{
    /// <summary>Wyłącza usługę po tylu awariach w ciągu godziny.</summary>
    public const int MaxFailuresPerHour = 5;

    public static readonly TimeSpan[] DefaultBackoff =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(5)
    ];

    readonly IReadOnlyList<TimeSpan>? backoff;

    protected SupervisedBackgroundService(
        ErrorJournal journal,
        IReadOnlyList<TimeSpan>? backoff = null)
    {
        this.backoff = backoff;
        Journal = journal;
    }

    /// <summary>
    /// Ile czeka usługa na ponowny start po wyłączeniu.
    /// </summary>
    protected virtual TimeSpan RetryAfterGivingUp => TimeSpan.FromMinutes(30);

    protected ErrorJournal Journal { get; }

    /// <summary>Nazwa do komunikatów i do dziennika — domyślnie nazwa typu.</summary>
    protected virtual string ServiceName => GetType().Name;

    /// <summary>
    /// Właściwa praca usługi. Wyjątek uruchamia ponowienie, zwrot kończy nadzór
    /// (usługa skończyła robotę).
    /// </summary>
    protected abstract Task RunAsync(CancellationToken stoppingToken);

    /// <summary>
    /// Nazwa funkcji widoczna w komunikacie o wyłączeniu i w zgłaszanym stanie usługi.
    /// </summary>
    protected abstract string FeatureName { get; }

    protected sealed override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A null backoff falls back to DefaultBackoff; a supplied list must have at least one
        // entry, or indexing it fails.
        var steps = backoff ?? DefaultBackoff;
        var failureMoments = new Queue<DateTimeOffset>();

        Report("działa", failures: 0, next: null, lastError: null);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunAsync(stoppingToken).ConfigureAwait(false);
                return; // usługa sama skończyła — nic do przywracania
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return; // zakończenie, nie awaria
            }
            catch (Exception e)
            {
                // Journal may be null, so every use goes through ?. and then does nothing.
                Journal?.Record(e, $"usługa tła: {ServiceName}", kind: "wyjatek");

                var now = DateTimeOffset.UtcNow;
                failureMoments.Enqueue(now);
                // Sliding one-hour window: timestamps older than an hour are dropped, so only
                // recent failures count toward the limit and the backoff step.
                while (failureMoments.Count > 0 &&
                       now - failureMoments.Peek() > TimeSpan.FromHours(1))
                    failureMoments.Dequeue();

                // The innermost exception message is reported, because wrappers often hide the
                // real cause.
                var lastError = e.GetBaseException().Message;

                // At MaxFailuresPerHour failures inside the window the service is switched off for
                // RetryAfterGivingUp instead of taking another backoff step.
                if (failureMoments.Count >= MaxFailuresPerHour)
                {
                    var retryAt = now + RetryAfterGivingUp;
                    Report("wyłączona", failureMoments.Count, retryAt, lastError);
                    Journal?.Record(
                        new InvalidOperationException(
                            $"Funkcja „{FeatureName}” przestała działać: jej usługa padła " +
                            $"{failureMoments.Count} razy w ciągu godziny. Aplikacja spróbuje ją " +
                            $"uruchomić ponownie za {RetryAfterGivingUp.TotalMinutes:0} min " +
                            "(albo po ponownym uruchomieniu aplikacji)."),
                        $"usługa tła: {ServiceName} (wyłączona)",
                        kind: "usluga-wylaczona",
                        reference: FeatureName);
                    try
                    {
                        // Cancellation during the pause ends the loop without logging, since the
                        // host is stopping.
                        await Task.Delay(RetryAfterGivingUp, stoppingToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    // After the long pause the window starts empty, so the next failure begins
                    // again from the first backoff step.
                    failureMoments.Clear();
                    Report("działa", failures: 0, next: null, lastError: lastError);
                    continue;
                }

                // Delay grows with failures in the last hour: the first failure waits steps[0],
                // the second steps[1], and any count past the table stays on the last step. With
                // the default table, the fourth failure waits 5 min.
                var delay = steps[Math.Min(failureMoments.Count - 1, steps.Count - 1)];
                Report("restart", failureMoments.Count, now + delay, lastError);
                try
                {
                    await Task.Delay(delay, stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                // The failure count stays in the report after restart, because the window still
                // holds those failures.
                Report("działa", failureMoments.Count, next: null, lastError: lastError);
            }
        }
    }

    void Report(string state, int failures, DateTimeOffset? next, string? lastError) =>
        Journal?.ReportService(new ServiceState(
            ServiceName,
            FeatureName,
            state,
            failures,
            next,
            lastError));
}
