/*
 * Delays the start of another search variant while the process's open descriptor count is above a
 * percentage of its descriptor limit. It polls the injected counter every half second for at most
 * the configured number of seconds. Both counts and the delay are injected functions, so callers
 * supply the platform readings and tests can avoid real waits.
 */
using System.Diagnostics.CodeAnalysis;

namespace EvdaVo.HydraTION.Services;

/// <summary>
/// Gate for adaptive waves of SELECTED variants.
/// Before starting another selected sibling, it reads the client's OWN
/// process descriptor count and waits until it is at or below the configured
/// percentage of the process descriptor limit, for at most the configured
/// time.
/// </summary>
public sealed class VariantFdGate
{
    private static readonly TimeSpan Step = TimeSpan.FromMilliseconds(500);

    private SearchLimits limits;
    private Func<int?> openFd;
    private Func<ulong?> fdLimit;
    private Action<string>? log;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public VariantFdGate(SearchLimits limits, Func<int?> openFd, Func<ulong?> fdLimit,
        Func<TimeSpan, CancellationToken, Task>? delay = null, Action<string>? log = null)
        => (this.limits, this.openFd, this.fdLimit, this.log, _delay) = (limits, openFd, fdLimit, log, delay ?? Task.Delay);

    /// <summary>
    /// Wait/proceed check. The percentage and the bounded wait come from the
    /// search limits.
    /// </summary>
    public async Task WaitIfHighAsync(CancellationToken cancellationToken)
    {
        if (limits.VariantFdGatePercent <= 0)
            return;
        var measured = fdLimit();
        if (measured is not > 0) return; // No verified process baseline.
        // Integer arithmetic truncates: a limit of 10240 at 80 percent gives 10240 * 80 / 100 =
        // 8192 descriptors allowed.
        var allowed = (long)(measured.Value * (ulong)limits.VariantFdGatePercent / 100);
        var maxWait = TimeSpan.FromSeconds(limits.VariantFdGateMaxWaitSeconds);
        var elapsed = TimeSpan.Zero;
        var announced = true;
        while (true)
        {
            var open = openFd();
            // An unreadable count (null) lets the variant proceed at once, just like a count at or
            // under the threshold.
            if (open is not { } count || count <= allowed) break;
            // announced stays true until the first over-threshold message is logged. That message
            // is therefore written once, and the closing message appears only after a wait.
            if (announced)
            {
                log?.Invoke(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"Kolejny wariant zapytania czeka na wygaśnięcie fali: {count} otwartych deskryptorów > próg {allowed} ({limits.VariantFdGatePercent}% z {measured.Value})."));
                announced = false;
            }
            // elapsed counts only the delay steps, so with a 10 s limit the gate proceeds anyway
            // after 20 waits. Cancellation surfaces as an exception from the delay.
            if (elapsed >= maxWait)
            {
                log?.Invoke(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"Deskryptory nadal powyżej progu po {elapsed.TotalSeconds:0} s ({count} > {allowed}) — kontynuuję kolejny wariant."));
                return;
            }
            await _delay(Step, cancellationToken);
            elapsed += Step;
        }
        if (!announced) log?.Invoke(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"Deskryptory poniżej progu po {elapsed.TotalSeconds:0.0} s — kontynuuję kolejny wariant."));
    }
}
