/*
 * Refreshes the cached licence verdict in a loop until cancelled, reading the client state at the
 * start of each turn. With no refresh token, the loop sleeps at the no-key cadence. Otherwise it
 * waits until either a pending retry time or the time the schedule plans from the verdict, then
 * calls the refresh and sorts the outcome. Two locals carry across turns: the consecutive failure
 * count and the pending retry time. After a planned wait the loop goes round again so the plan is
 * recomputed from fresh state, but a retry wait goes straight to the attempt. PlannedAttempt is
 * the same planning step, exposed on its own.
 */
namespace EvdaVo.License.Client;

/// <summary>
/// The background refresh loop: refreshes the cached verdict at the point the schedule plans from it,
/// retries transient failures with backoff, and re-checks the state at a low cadence while it holds no
/// refresh token.
/// </summary>
public sealed class LicenseRefreshLoop
{
    /// <summary>
    /// How often the state is re-checked while it holds no refresh token, because there is nothing to
    /// refresh with. This is how a long run picks up a license activated by another process.
    /// </summary>
    public static readonly TimeSpan NoKeyCheckInterval = TimeSpan.FromMinutes(1);

    private readonly LicenseClient client;
    private readonly RefreshSchedule schedule;
    private readonly TimeProvider time;
    private readonly Action<Exception>? onError;

    /// <summary>Creates a loop bound to one client, schedule, clock and optional error sink.</summary>
    public LicenseRefreshLoop(LicenseClient client, RefreshSchedule schedule, TimeProvider time, Action<Exception>? onError = null)
    {
        this.client = client;
        this.schedule = schedule;
        this.time = time;
        this.onError = onError;
    }

    /// <summary>
    /// Runs until cancelled. Cancellation is not an error: it propagates as <see cref="OperationCanceledException"/>.
    /// Runs on a caller-owned background task.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        var failureCount = 0;
        DateTimeOffset? pendingRetry = null;
        while (true)
        {
            // Checked on every turn, so a cancellation that arrives while the refresh is running
            // ends the loop before the next state read or wait.
            ct.ThrowIfCancellationRequested();
            if (client.ReadState().RefreshToken is null)
            {
                // No key, nothing to refresh: any pending backoff is dropped and the state is re-checked
                // at the low cadence.
                failureCount = 0;
                pendingRetry = null;
                await Task.Delay(NoKeyCheckInterval, time, ct);
                continue;
            }

            var now = time.GetUtcNow();
            // A pending retry takes precedence over the verdict's plan, so a backoff is never cut
            // short by an earlier planned time.
            var attemptAt = pendingRetry ?? PlannedAttempt();
            if (attemptAt <= now)
            {
                // The planned attempt is already due: let the schedule pick the next permitted time.
                attemptAt = schedule.AvoidForbiddenMinutes(now);
            }

            var delay = attemptAt - now;
            // When the chosen time is not in the future, the refresh runs in this same turn,
            // whether or not a retry was pending.
            if (delay > TimeSpan.Zero)
            {
                // Uses the injected TimeProvider, so a test clock can drive the wait, and the
                // token aborts it with OperationCanceledException.
                await Task.Delay(delay, time, ct);
                if (pendingRetry is null)
                {
                    // Planned wait over: recompute the plan from the current state before attempting.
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
                // The filter only lets a cancellation through when this loop's own token asked for
                // it. Any other cancellation, such as an internal timeout, is reported and treated
                // as ServerUnavailable, so it backs off instead of ending the loop.
                onError?.Invoke(ex);
                result = new LicenseResult(LicenseOutcome.ServerUnavailable);
            }

            // These four outcomes count as transient; every other outcome is taken as final for
            // this round.
            if (result.Outcome is LicenseOutcome.ServerUnavailable or LicenseOutcome.RateLimited
                or LicenseOutcome.Busy or LicenseOutcome.MonitoringBackoff)
            {
                failureCount++;
                // The count rises by one per consecutive transient failure (1, then 2, then 3) and
                // is handed to the schedule with any server RetryAfter. The time is read after the
                // refresh returns, not the earlier now.
                pendingRetry = schedule.AfterFailure(time.GetUtcNow(), failureCount, result.RetryAfter);
            }
            else
            {
                // Success, or an authoritative answer: retry on the normal timer.
                failureCount = 0;
                pendingRetry = null;
            }
        }
    }

    /// <summary>
    /// When the loop would next attempt, from the cached verdict. Without a cached verdict this is the
    /// current time.
    /// </summary>
    public DateTimeOffset PlannedAttempt()
    {
        var verdict = client.CurrentVerdict();
        if (verdict is null)
        {
            // No cached verdict to plan from: the attempt is due now.
            return time.GetUtcNow();
        }

        // The plan depends only on the verdict's checked and valid-until times, so a newer verdict
        // written by another process moves the next attempt.
        return schedule.FirstAttempt(verdict.CheckedAt, verdict.ValidUntil);
    }
}
