/*
 * Positional records hold an audio file's facts, a downloaded file with its origin, an offered
 * alternative beside the current file, playlist update counts and phantom reasons.
 */
namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
///     Extension, byte size and the container facts.
/// </summary>
public sealed record AudioFileFacts(string Extension, long SizeBytes, int? BitrateKbps, double? DurationSeconds);

/// <summary>
/// Unlike the alternative's timestamp, DownloadedAtUtc may be null.
/// </summary>
public sealed record SessionFileInfo(
    AudioFileFacts Facts,
    string Path,
    string Source,
    DateTimeOffset? DownloadedAtUtc);

/// <summary>
///     An offer for a file. File is the offered one; Current is the file it
///     would stand beside.
/// </summary>
public sealed record SessionAlternative(
    string FileName,
    string Prefix,
    AudioFileFacts File,
    string CurrentFileName,
    AudioFileFacts Current,
    string SourceUsername,
    string SourceFilename,
    DateTimeOffset DownloadedAtUtc,
    string TakeBlocked,
    bool ExportKeepsOld);

/// <summary>
/// These are four independent counts, and no relation between them is enforced.
/// </summary>
public sealed record PlaylistUpdateResult(int PlaylistTotal, int New, int NewPhantoms, int Phantoms);

/// <summary>
/// Only Refusal is required, so callers name just the optional parts they set.
/// </summary>
public sealed record PhantomRules(
    string Refusal,
    string? SharedWith = null,
    bool Exported = false,
    IReadOnlyList<string>? Files = null);
