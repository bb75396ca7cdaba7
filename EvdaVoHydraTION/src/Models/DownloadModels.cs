/*
 * Immutable record types that carry a download job's inputs, the credentials it needs and the
 * progress events it reports, with no logic or shared state.
 */
namespace EvdaVo.HydraTION.Models;

/// <summary>
/// Optional members fall back to their defaults when omitted, so a caller needs only the playlist,
/// session name and filter.
/// </summary>
public sealed record DownloadRequest(
    string PlaylistIdOrUrl,
    string SessionName,
    QualityFilter Filter,
    string? SessionDirectory = null,
    int Parallelism = DownloadRequest.DefaultParallelism,
    IReadOnlyList<string>? DefaultKreacje = null,
    long? DbSessionId = null,
    string Scope = "all-candidates")
{
    public const int DefaultParallelism = 3;
    public const int MaxParallelism = 8;
}

public sealed record DownloaderCredentials(
    string SpotifyClientId,
    string SpotifyClientSecret,
    string SoulseekUsername,
    string SoulseekPassword);

/// <summary>
/// Every field after Message is optional, so one event shape serves all kinds and each event sets
/// only what it has.
/// </summary>
public sealed record DownloadEvent(
    DownloadEventKind Kind,
    string Message,
    int? TrackIndex = null,
    int? TrackCount = null,
    string? Artist = null,
    string? Title = null,
    string? Outcome = null,
    string? SessionDirectory = null,
    string? Error = null,
    bool Cancelled = false,
    string? Peer = null,
    double? Progress = null,
    string? TransferState = null);
