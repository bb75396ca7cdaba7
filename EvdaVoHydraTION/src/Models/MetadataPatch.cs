using System.Collections.Generic;

namespace EvdaVo.HydraTION.Models;

/// <summary>
/// Domain-level patch onto a track. Each value field has a matching <c>Clear*</c> flag
/// so callers can tell "leave unchanged" (null) apart from "remove the value".
/// OnlyExisting is read by bulk callers, not by ApplyPatch: a file the patch leaves with the same
/// values is then not rewritten.
/// </summary>
public sealed record MetadataPatch(
    bool? Favorited = null,
    bool? MarkedForExport = null,
    IReadOnlyList<string>? AddTags = null,
    IReadOnlyList<string>? RemoveTags = null,
    IReadOnlyList<string>? AddKreacje = null,
    IReadOnlyList<string>? RemoveKreacje = null,
    IReadOnlyList<DjingStyleProfile>? DjingStyleProfiles = null,
    bool ClearDjingStyleProfiles = false,
    string? Notes = null,
    bool ClearNotes = false,
    IReadOnlyList<string>? Genres = null,
    bool ClearGenres = false,
    IReadOnlyList<string>? Styles = null,
    bool ClearStyles = false,
    string? Label = null,
    bool ClearLabel = false,
    string? CatalogNumber = null,
    bool ClearCatalogNumber = false,
    int? Year = null,
    bool ClearYear = false,
    string? Album = null,
    bool ClearAlbum = false,
    string? Country = null,
    bool ClearCountry = false,
    bool OnlyExisting = false);
