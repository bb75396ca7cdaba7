namespace EvdaVo.HydraTION.Export;

using EvdaVo.HydraTION.Models;

/// <summary>
/// One track about to be written into the shared folder.
/// </summary>
/// <param name="SourcePath">Where the download lives on this peer.</param>
/// <param name="Artist">Display/filename token.</param>
/// <param name="Title">Display/filename token.</param>
/// <param name="SpotifyTrackId">Optional Spotify track id.</param>
/// <param name="Meta">What the file records (tags + comments).</param>
/// <param name="Session">Correlation id a script passes along.</param>
/// <param name="TakeOver">Opt-in (default off) to take over a track already owned by another
/// destination.</param>
public sealed record ExportItem(
    string SourcePath,
    string Artist,
    string Title,
    string? SpotifyTrackId,
    TrackMetadata Meta,
    string? Session = null,
    bool TakeOver = false);
