/*
 * The dashboard's view of a track's metadata: genres, styles, tempo, key, label, album, per-provider
 * sources and errors, tags, notes, creations, DJ style profiles and flags, built from the host's
 * TrackMetadata by From.
 */
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// UI-projekció: a host DTO nem mehet bele View-modelbe.
/// </summary>
public sealed record MetadataSummary(
    IReadOnlyList<string> Genres,
    IReadOnlyList<string> Styles,
    double? Bpm,
    string? Key,
    string? KeyCamelot,
    string? Label,
    string? CatalogNumber,
    int? Year,
    string? Album,
    DateTimeOffset FetchedAtUtc,
    IReadOnlyDictionary<string, string?> Sources,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Tags,
    string? Notes,
    IReadOnlyList<string> Kreacje,
    IReadOnlyList<DjingStyleProfile> DjingStyleProfiles,
    bool Favorited,
    bool MarkedForExport,
    string? PhantomStatus = null)
{
    /// <summary>
    /// Builds the view projection from the host metadata. Collections and the Sources map are
    /// passed through as references, not copied. Errors keeps only providers whose Status is
    /// exactly "Error" (case-sensitive), each as "key: error", e.g. "discogs: timeout"; a null
    /// Error still yields "discogs: ". With no failing providers the list is empty, never null.
    /// Order follows the Providers dictionary enumeration.
    /// </summary>
    public static MetadataSummary From(TrackMetadata m) => new(
        Genres: m.Genres,
        Styles: m.Styles,
        Bpm: m.Bpm,
        Key: m.Key,
        KeyCamelot: m.KeyCamelot,
        Label: m.Label,
        CatalogNumber: m.CatalogNumber,
        Year: m.Year,
        Album: m.Album,
        FetchedAtUtc: m.FetchedAtUtc,
        Sources: m.Sources,
        Errors: [.. m.Providers.Where(p => p.Value.Status == "Error").Select(p => $"{p.Key}: {p.Value.Error}")],
        Tags: m.Tags,
        Notes: m.Notes,
        Kreacje: m.Kreacje,
        DjingStyleProfiles: m.DjingStyleProfiles,
        Favorited: m.Favorited,
        MarkedForExport: m.MarkedForExport,
        PhantomStatus: m.PhantomStatus);

    /// <summary>
    /// True when any looked-up field is present: a genre or style, tempo, key, label, catalogue
    /// number, year or album. Tags, notes, creations, profiles and the flags are the user's own
    /// entries and do not count.
    /// </summary>
    public bool HasData => Genres is { Count: > 0 } || Styles is { Count: > 0 } || Bpm is not null
        || Key is not null || Label is not null || CatalogNumber is not null || Year is not null || Album is not null;
}
