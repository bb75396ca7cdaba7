/*
 * One progress report from a download job; only Kind and Message are required, and the track,
 * transfer and error fields default to null or false.
 */
namespace EvdaVo.HydraTION.Models;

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
