namespace EvdaVo.License.Client;

/// <summary>
/// Keeps the license refreshed in the background. While no refresh token is stored it
/// only checks again after <see cref="NoKeyCheckInterval"/>. Otherwise it refreshes at the
/// planned time and backs off after failed attempts.
/// </summary>
public sealed class LicenseRefreshLoop
{
    public static readonly TimeSpan NoKeyCheckInterval = TimeSpan.FromMinutes(1);

    private readonly LicenseClient client;
    private readonly RefreshSchedule schedule;
    private readonly TimeProvider time;
    private readonly Action<Exception>? onError;

    public LicenseRefreshLoop(
        LicenseClient client,
        RefreshSchedule schedule,
        TimeProvider time,
        Action<Exception>? onError = null)
    {
        this.client = client;
        this.schedule = schedule;
        this.time = time;
        this.onError = onError;
    }

    /// <summary>
    /// Runs until ct is cancelled, which surfaces as OperationCanceledException from the check or a
    /// delay. next holds a backoff deadline only after a failure; null means the time is derived
    /// from the current verdict.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        var consecutiveFailures = 0;
        DateTimeOffset? next = null;
        for (; ; )
        {
            ct.ThrowIfCancellationRequested();

            // Losing the token resets the backoff, so a newly stored key starts from its planned
            // time rather than an old penalty.
            if (client.ReadState().RefreshToken is null)
            {
                consecutiveFailures = 0;
                next = null;
                await Task.Delay(NoKeyCheckInterval, time, ct);
                continue;
            }

            var now = time.GetUtcNow();
            var wanted = next ?? PlannedAttempt();
            // A time already past is moved by AvoidForbiddenMinutes instead of firing at once.
            if (wanted <= now) wanted = schedule.AvoidForbiddenMinutes(now);
            var wait = wanted - now;
            if (wait > TimeSpan.Zero)
            {
                await Task.Delay(wait, time, ct);
                if (next is null)
                {
                    // The verdict changed while this instance slept (a sibling process
                    // refreshed): recompute rather than acting on a stale decision.
                    continue;
                }
            }

            LicenseResult result;
            try
            {
                result = await client.RefreshAsync(ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Any failure other than cancellation of ct counts as ServerUnavailable. An
                // OperationCanceledException not caused by ct, such as an internal timeout, also
                // counts as a failure.
                onError?.Invoke(ex);
                result = new LicenseResult(LicenseOutcome.ServerUnavailable);
            }

            if (result.Outcome is LicenseOutcome.ServerUnavailable or LicenseOutcome.RateLimited)
            {
                // Unavailability and rate limiting share one counter, so the backoff grows across
                // both kinds. The server's RetryAfter is passed on to the schedule.
                consecutiveFailures++;
                next = schedule.AfterFailure(time.GetUtcNow(), consecutiveFailures, result.RetryAfter);
                continue;
            }

            // The renewed verdict sets the next deadline.
            consecutiveFailures = 0;
            next = null;
        }
    }

    /// <summary>
    /// With no cached verdict the attempt is due immediately.
    /// </summary>
    public DateTimeOffset PlannedAttempt()
    {
        var verdict = client.CurrentVerdict();
        return verdict is null
            ? time.GetUtcNow()
            : schedule.FirstAttempt(verdict.CheckedAt, verdict.ValidUntil);
    }
}
