/*
 * Data records the cosine.club client reads from the service: a track, a playlist summary, the
 * list metadata of a page, and the answer to a similar-tracks query. Only the fields this program
 * uses are named; every other field the service sends is kept in Extra, so a record passed on to
 * the dashboard still carries it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvdaVo.HydraTION.Cosine;

public sealed record CosineTrack(string? Id = null, string? VideoId = null, string? VideoUri = null)
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}

/// <summary>
/// A playlist without its tracks, as list, create and update return it.
/// </summary>
public sealed record CosinePlaylist(
    long Id,
    string PublicId,
    string Name,
    string Slug,
    bool IsPublic,
    int TrackCount,
    DateTimeOffset CreatedAt = default,
    DateTimeOffset UpdatedAt = default)
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}

public sealed record CosineMeta(int Total = 0)
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}

public sealed record CosineSimilarResult(IReadOnlyList<CosineTrack>? SimilarTracks = null)
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}

public sealed record CosineSimilarResponse(CosineSimilarResult Data, CosineMeta Meta, bool Success);
