using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Models;

/// <summary>
/// One downloaded track record.
/// </summary>
/// <param name="SourceUsername">
/// Carried from the search result that produced this row. Empty when unavailable.
/// </param>
/// <param name="SourceFilename">Same contract as <see cref="SourceUsername"/>.</param>
public sealed record DownloadRecord(
    string Title,
    string Artist,
    TimeSpan Duration,
    string SpotifyUrl,
    string SourcePlaylistName,
    string SourcePlaylistUrl,
    string FilePath,
    DateTimeOffset DownloadedAtUtc,
    string Status = "Downloaded",
    string SourceUsername = "",
    string SourceFilename = "")
{
    /// <summary>Matching key (<c>{Artist} - {Title}</c>).</summary>
    public string TrackBaseName => DownloaderPaths.TrackBaseName(Artist, Title);
}
