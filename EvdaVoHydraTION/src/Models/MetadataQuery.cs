using System;

namespace EvdaVo.HydraTION.Models;

/// <summary>
/// Input to a metadata lookup for one track, detached from the stored track row.
/// </summary>
public sealed record MetadataQuery(
    string? Artist,
    string? Title,
    TimeSpan? Duration,
    string? SpotifyTrackId,
    string? Isrc,
    string? FilePath,
    string? AlbumHint = null);
