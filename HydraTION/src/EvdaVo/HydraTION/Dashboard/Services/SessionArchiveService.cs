/*
 * Immutable records carry an archive run from plan to user confirmation to outcome report, and a
 * dedicated exception signals the blocked case.
 */
namespace EvdaVo.HydraTION.Dashboard.Services;

public sealed record ArchivePlan(
    string Session,
    bool   DownloadInProgress,
    IReadOnlyList<ArchivePlanFile> Remove,
    IReadOnlyList<ArchivePlanKept> Keep,
    int    ScannedTotal,
    int    TrackCount,
    int    UnratedTrackCount,
    long   SpaceFreed,
    int    PermanentCount,
    long   PermanentBytes,
    long   LockedKeptLaterBytes,
    bool   PlatformUsesTrash = true);

/// <summary>
/// Permanent defaults to false, so a file is only marked permanent when the caller sets it
/// explicitly.
/// </summary>
public sealed record ArchiveConfirmedFile(
    string File,
    long   Size,
    string Modified,
    bool   Permanent = false);

public sealed record ArchiveFileReport(
    string File,
    string Result);

public sealed record ArchiveReport(
    bool   Complete,
    int    Removed,
    long   BytesFreed,
    int    Blocked,
    int    Skipped,
    int    Failed,
    int    Partial,
    IReadOnlyList<ArchiveFileReport> Files);

public sealed class ArchiveDownloadInProgressException : InvalidOperationException
{
    /// <summary>
    /// Stable machine-readable code, exposed as a constant so callers can match it without parsing
    /// the message.
    /// </summary>
    public const string Code = "download_in_progress";
    public ArchiveDownloadInProgressException() : base("Sesja ma pobieranie w toku.") { }
}
