namespace EvdaVo.License.Client;

/// <summary>Logika prostego zegara: zwykłe drgnięcie wstecz jest tolerowane.</summary>
public static class ClockRatchet
{
    /// <summary>Ile zegar może drgnąć wstecz bez uznania rollbacku.</summary>
    public static readonly TimeSpan Tolerance = TimeSpan.FromHours(1);

    /// <summary>Rollback = zegar cofnięty o więcej niż tolerancja względem zapamiętanego maksimum.</summary>
    public static bool IsRolledBack(DateTimeOffset? ratchet, DateTimeOffset now)
        => ratchet is { } r && now < r - Tolerance;

    /// <summary>
    /// Zapamiętane maksimum do zapisu: nowy czas, gdy idzie naprzód — inaczej stare (nigdy nie maleje).
    /// </summary>
    public static DateTimeOffset Advance(DateTimeOffset? ratchet, DateTimeOffset now)
        => ratchet is { } r && r > now ? r : now;
}
