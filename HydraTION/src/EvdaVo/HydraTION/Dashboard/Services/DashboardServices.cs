using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// View-modell — NEM az arhívum Track-je.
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
    string? ExportedPath = null);
