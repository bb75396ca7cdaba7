namespace EvdaVo.HydraTION.Models;

/// <summary>
/// Parallelism defaults to DefaultParallelism; nothing in this record enforces the MaxParallelism
/// cap, so callers must clamp it themselves.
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

public sealed record DownloadSummary(
    string SessionDirectory,
    int Total,
    int Downloaded,
    int NotFound,
    int Skipped,
    bool Cancelled);

public static class PhantomStatus
{
    /// <summary>
    /// These stored values are Polish strings, so comparisons must use them exactly rather than the
    /// English constant names.
    /// </summary>
    public const string Unrecognized = "nierozpoznany";
    public const string Kept = "zachowany";
    public const string Rejected = "odrzucony";

    /// <summary>
    /// Holds exactly the three status values above, in declaration order; being a readonly array,
    /// its elements can still be reassigned at runtime even though the field cannot.
    /// </summary>
    public static readonly string[] All = [Unrecognized, Kept, Rejected];
}
