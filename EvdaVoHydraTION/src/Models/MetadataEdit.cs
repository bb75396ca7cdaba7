namespace EvdaVo.HydraTION.Models;

/// <summary>
/// Partial metadata for the editor. Each property is nullable.
/// </summary>
public sealed record MetadataEdit(
    IReadOnlyList<string>? Genres,
    IReadOnlyList<string>? Styles,
    double?                Bpm,
    string?                Key,
    string?                Label,
    string?                CatalogNumber,
    int?                   Year,
    string?                Album,
    string?                Country,
    IReadOnlyList<string>? Tags = null,
    string?                Notes = null,
    IReadOnlyList<string>? Kreacje = null,
    IReadOnlyList<DjingStyleProfile>? DjingStyleProfiles = null,
    bool?                  Favorited = null);
