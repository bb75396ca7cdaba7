using System.Security.Cryptography;
using EvdaVo.HydraTION.Data;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// One downloaded track in a download session.
/// </summary>
public sealed record SessionTrack(
    string Title,
    string Artist,
    string Duration,
    string SpotifyUrl,
    string Status,
    string FileName,
    string Prefix,
    DateTimeOffset DownloadedAtUtc,
    MetadataSummary? Metadata = null,
    string? SourceUsername = null,
    string? SourceFilename = null,
    int RejectedSources = 0,
    int? Position = null,
    string? ExportedPath = null,
    bool Locked = false,
    int? TransferFailedQ = null,
    bool TransferFailedState = false,
    SuccessShare? SuccessShare = null,
    SessionAlternative? Alternative = null,
    bool ExportCopy = false,
    string? Key = null,
    bool DefinitionEditable = false,
    long? Number = null,
    bool CopyInExport = false,
    bool ManualPhantom = false,
    bool ExportOlder = false);

/// <summary>
/// Per-file facts joined onto a <see cref="SessionTrack"/> so the expanded row
/// can show size, bitrate and duration.
/// </summary>
public sealed record SessionRowFacts(
    string FileName,
    string Extension,
    long SizeBytes,
    int? BitrateKbps,
    double? DurationSeconds,
    string? Title,
    string? Artist);
