/*
 * Immutable settings for one playlist download job; only the playlist reference, session name and
 * quality filter are required, and every other option falls back to the defaults given here.
 */
namespace EvdaVo.HydraTION.Models;

public sealed record DownloadRequest(
    string PlaylistIdOrUrl,
    string SessionName,
    QualityFilter Filter,
    string? SessionDirectory = null,
    int Parallelism = DownloadRequest.DefaultParallelism,
    IReadOnlyList<string>? DefaultKreacje = null,
    long? DbSessionId = null,
    string Scope = "all-candidates",
    IReadOnlyList<PlaylistTrack>? Tracks = null,
    Func<PlaylistTrack, bool>? Only = null,
    bool SearchAgain = false)
{
    public const int DefaultParallelism = 3;
    public const int MaxParallelism = 8;
}
