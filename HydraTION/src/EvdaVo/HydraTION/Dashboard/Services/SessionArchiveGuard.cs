namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>Rozpoznaje trasy archiwum sesji, które wymagają sprawdzenia licencji.</summary>
public static class SessionArchiveGuard
{
    /// <summary>Wspólny prefiks tras sesji.</summary>
    public const string Prefix = "/api/sessions/{name}/";
    /// <summary>Trasa przywracania, wyłączona ze sprawdzania.</summary>
    public const string RestoreRoute = "/api/sessions/{name}/restore";

    /// <summary>Czy wzorzec trasy zaczyna się od <see cref="Prefix"/> i nie jest
    /// <see cref="RestoreRoute"/>.</summary>
    public static bool Applies(string? routePattern)
        => routePattern != null && routePattern.StartsWith(Prefix, StringComparison.Ordinal)
                                && !string.Equals(routePattern, RestoreRoute, StringComparison.Ordinal);
}

/// <summary>Plik w planie archiwum.</summary>
public sealed record ArchivePlanFile(string File, string TrackBaseName, long Size, string Modified,
    bool Unrated, bool Favorite, bool Permanent);

/// <summary>Plik zachowany poza archiwum, z powodem.</summary>
public sealed record ArchivePlanKept(string File, long Size, string Reason);
