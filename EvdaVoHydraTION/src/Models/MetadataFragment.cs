namespace EvdaVo.HydraTION.Models;

/// <summary>A single metadata source result (per Spotify track).</summary>
public sealed record MetadataFragment(
    IReadOnlyList<string>? Genres = null,
    IReadOnlyList<string>? Styles = null,
    double? Bpm = null,
    string? Key = null,
    string? Label = null,
    string? CatalogNumber = null,
    int? Year = null,
    string? Album = null,
    string? Country = null,
    string? Isrc = null,
    string? Match = null,
    string? Url = null,
    double? Confidence = null);
