/*
 * Lets any number of exports run together, while a removal runs only when none is active. door is
 * a one-slot semaphore that exports pass through just long enough to count themselves, so they
 * wait only while a removal holds it.
 */
namespace EvdaVo.HydraTION.Export;

/// <summary>
/// Wzajemne wykluczenie exportu i usuwania: exporty mogą biec równolegle, usuwanie dostaje
/// drzwi tylko, gdy żaden export nie trwa, i trzyma je do zwolnienia.
/// </summary>
public sealed class ExportExclusion
{
    private readonly SemaphoreSlim door = new(1, 1);
    private int exports;

    /// <summary>Jednorazowe zwolnienie przy <see cref="Dispose"/>.</summary>
    private sealed class Holder : IDisposable
    {
        private Action? release;

        public Holder(Action release)
        {
            this.release = release;
        }

        /// <summary>
        /// Exchange makes a second Dispose do nothing.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref release, null)?.Invoke();
    }

    /// <summary>Rejestruje trwający export; czeka, gdy drzwi trzyma usuwanie.</summary>
    public async Task<IDisposable> ExportAsync(CancellationToken ct = default)
    {
        await door.WaitAsync(ct);
        // The count rises only while the door is held, so a removal holding the door reads a count
        // that no export can raise meanwhile.
        Interlocked.Increment(ref exports);
        door.Release();
        return new Holder(() => Interlocked.Decrement(ref exports));
    }

    /// <summary>Próba zajęcia drzwi do usuwania; <c>null</c> = drzwi zajęte lub trwa export.</summary>
    public IDisposable? TryRemoval()
    {
        if (!door.Wait(0)) return null;

        if (Volatile.Read(ref exports) == 0) return new Holder(() => door.Release());
        door.Release();
        return null;
    }
}
