/*
 * Runs a subclass's RunAsync under supervision. A normal return, or cancellation during host stop,
 * ends it. Any other exception is recorded, counted in a one-hour sliding window, and followed by
 * a delay before RunAsync runs again. Each state change is reported as a ServiceState through the
 * journal. Reaching MaxFailuresPerHour replaces the backoff with a long pause, after which the
 * window starts empty.
 */
namespace EvdaVo.HydraTION.Dashboard.Services;

// Baza usług tła. Wyjątek z RunAsync nie kończy usługi: jest zapisywany w journalu,
// a usługa wraca po narastającym opóźnieniu. Po zbyt wielu awariach w ciągu godziny
// usługa jest wyłączana na pewien czas.
public abstract class SupervisedBackgroundService : BackgroundService
{
    private readonly IReadOnlyList<TimeSpan> _backoff;

    public static readonly TimeSpan[] DefaultBackoff =
    {
        TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(5)
    };

    public const int MaxFailuresPerHour = 5;
    protected virtual TimeSpan RetryAfterGivingUp => TimeSpan.FromMinutes(30);

    protected SupervisedBackgroundService(ErrorJournal journal,
        IReadOnlyList<TimeSpan>? backoff = null)
    {
        // Null selects DefaultBackoff, a single array shared by every instance.
        _backoff = backoff ?? DefaultBackoff;
        Journal = journal;
    }

    private void Report(string state, int failures, DateTimeOffset? next, string? lastError)
        => Journal?.ReportService(new ServiceState(ServiceName, FeatureName, state, failures, next, lastError));

    protected ErrorJournal Journal { get; }
    protected virtual string ServiceName => GetType().Name;
    protected abstract string FeatureName { get; }

    // pętla roboty usługi: cancel razem z graceful shutdown, wyjątek to błąd nie cancel
    protected abstract Task RunAsync(CancellationToken stoppingToken);

    protected sealed override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var failures = new Queue<DateTimeOffset>(); // okno godzinne
        Report("działa", 0, null, null);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunAsync(stoppingToken);
                // A normal return is never retried.
                break; // wyszła dobrowolnie
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                break; // zatrzymanie hosta
            }
            catch (Exception exception)
            {
                // An OperationCanceledException not caused by the stopping token lands here and
                // counts as a failure.
                Journal?.Record(exception, $"usługa tła: {ServiceName}", "wyjatek");
                var now = DateTimeOffset.UtcNow;
                failures.Enqueue(now);
                // Only failures from the last hour stay in the queue, so old ones stop counting
                // towards the limit.
                while (failures.Count > 0 && now - failures.Peek() > TimeSpan.FromHours(1))
                    failures.Dequeue();
                var lastError = exception.GetBaseException().Message;
                // The fifth failure within an hour triggers the pause, so failures one to four use
                // the backoff list.
                if (failures.Count >= MaxFailuresPerHour)
                {
                    var retryAt = now + RetryAfterGivingUp;
                    Report("wyłączona", failures.Count, retryAt, lastError);
                    Journal?.Record(new InvalidOperationException(
                        $"Funkcja „{FeatureName}” przestała działać: jej usługa padła {failures.Count} razy w ciągu godziny. " +
                        $"Aplikacja spróbuje ją uruchomić ponownie za {RetryAfterGivingUp.TotalMinutes:0} min " +
                        $"(albo po ponownym uruchomieniu aplikacji)."),
                        $"usługa tła: {ServiceName} (wyłączona)",
                        "usluga-wylaczona", FeatureName);
                    // Cancellation during the pause returns immediately without a further report.
                    try { await Task.Delay(RetryAfterGivingUp, stoppingToken); }
                    catch (OperationCanceledException) { return; }
                    // After the pause the window starts empty, so the next failure waits the first
                    // backoff entry.
                    failures.Clear();
                    Report("działa", 0, null, lastError);
                    continue;
                }
                // With DefaultBackoff, failure 1 waits 1 s, 2 waits 5 s, 3 waits 30 s and 4 waits
                // 5 min. A shorter custom list repeats its last entry for higher counts.
                var delay = _backoff[Math.Min(failures.Count - 1, _backoff.Count - 1)];
                Report("restart", failures.Count, now + delay, lastError);
                try { await Task.Delay(delay, stoppingToken); }
                catch (OperationCanceledException) { return; }
                // The count is kept, so a further failure within the hour moves one step up the
                // backoff list.
                Report("działa", failures.Count, null, lastError);
            }
        }
    }
}
