namespace EvdaVo.HydraTION.Tags;

/// <summary>Tag energii z poziomem.</summary>
public sealed record EnergyTag(int Level) : LandalorTag;

/// <summary>Tag siły z poziomem.</summary>
public sealed record StrengthTag(int Level) : LandalorTag;

/// <summary>Tag oceny z liczbą gwiazdek.</summary>
public sealed record RateTag(int Stars) : LandalorTag;

/// <summary>Tag pory seta z nazwą.</summary>
public sealed record SetTimeTag(string Name) : LandalorTag;

/// <summary>Tag seta DJ-skiego z nazwą.</summary>
public sealed record DjSetTag(string Name) : LandalorTag;

/// <summary>Tag kreacji z nazwą.</summary>
public sealed record KreacjaTag(string Name) : LandalorTag;

/// <summary>Tag ulubionych — bez danych, jedna wspólna instancja.</summary>
public sealed record FavoriteTag : LandalorTag
{
    /// <summary>Wspólna instancja.</summary>
    public static FavoriteTag Instance { get; } = new();
}

/// <summary>Wynik parsowania tagu wraz z informacją, czy tekst był normalizowany.</summary>
public sealed record ParsedTag(LandalorTag Tag, bool WasNormalized);
