using System.Globalization;
using EvdaVo.HydraTION.Models;

// Bramka między kolejnymi wariantami zapytania. Następny wariant czeka, aż liczba
// otwartych deskryptorów spadnie do VariantFdGatePercent procent limitu albo minie
// VariantFdGateMaxWaitSeconds — nigdy na stałe. Percent <= 0 wyłącza bramkę.

namespace EvdaVo.HydraTION.Services;

/// <summary>Gate między kolejnymi wariantami zapytania przy presji otwartych deskryptorów.</summary>
public sealed class VariantFdGate(
    SearchLimits limits,
    Func<int?> openFd,
    Func<ulong?> fdLimit,
    Func<TimeSpan, CancellationToken, Task>? delay = null,
    Action<string>? log = null)
{
    /// <summary>Krok ponownego pomiaru progu.</summary>
    private static readonly TimeSpan Step = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Injectable delay lets the loop run without real sleeping.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay = delay ?? Task.Delay;

    /// <summary>Czeka, aż liczba otwartych deskryptorów wróci do VariantFdGatePercent procent
    /// limitu — najwyżej VariantFdGateMaxWaitSeconds (wtedy kontynuuje z ostrzeżeniem).
    /// Percent <= 0, brak limitu czy pomiaru: natychmiastowy return.</summary>
    public async Task WaitIfHighAsync(CancellationToken cancellationToken)
    {
        if (limits.VariantFdGatePercent <= 0)
            return;
        if (fdLimit() is not { } soft || soft == 0)
            return; // brak metryki lub limit nieokreślony — bez blokowania
        // Computed in ulong before dividing, e.g. soft 1024 at 80% gives 819 (integer division
        // truncates).
        var threshold = (long)(soft * (ulong)limits.VariantFdGatePercent / 100);
        var ceiling = TimeSpan.FromSeconds(limits.VariantFdGateMaxWaitSeconds);
        var waited = TimeSpan.Zero;
        var first = true;
        while (true)
        {
            // A failed measurement ends the wait as if the level were low, so the gate never
            // blocks without data.
            if (openFd() is not { } open || open <= threshold)
                break; // brak pomiaru albo poziom fd nie przekracza progu — kontynuujemy
            // The first flag keeps the "waiting" message to one per call and marks whether the
            // "below threshold" message is due.
            if (first)
            {
                log?.Invoke(string.Create(CultureInfo.InvariantCulture, $"Kolejny wariant zapytania czeka na wygaśnięcie fali: {open} otwartych deskryptorów > próg {threshold} ({limits.VariantFdGatePercent}% z {soft})."));
                first = false;
            }
            // The ceiling is checked before sleeping, so a ceiling of 0 logs once and returns
            // without waiting; the total wait is rounded up to whole 500 ms steps.
            if (waited >= ceiling)
            {
                log?.Invoke(string.Create(CultureInfo.InvariantCulture, $"Deskryptory nadal powyżej progu po {waited.TotalSeconds:0} s ({open} > {threshold}) — kontynuuję kolejny wariant."));
                return;
            }
            await _delay(Step, cancellationToken).ConfigureAwait(false);
            waited += Step;
        }
        if (!first)
            log?.Invoke(string.Create(CultureInfo.InvariantCulture, $"Deskryptory poniżej progu po {waited.TotalSeconds:0.0} s — kontynuuję kolejny wariant."));
    }
}
