/*
 * Immutable import request where Title, ContentHashHex and StorageKey are non-nullable, and the
 * parameters from Key onward default to null, so callers may leave them out.
 */
namespace EvdaVo.HydraTION.Manager;

public sealed record ManagerImportRequest(
    string Title,
    string? Artist,
    decimal? Bpm,
    TimeSpan? Duration,
    short? Year,
    string ContentHashHex,
    string StorageKey,
    long? SizeBytes,
    string? Key = null,
    string? KeyCamelot = null,
    IReadOnlyList<string>? Genres = null,
    IReadOnlyList<string>? Styles = null,
    string? Label = null,
    string? CatalogNumber = null,
    IReadOnlyList<DjStyleProfileImport>? DjStyleProfiles = null);
