namespace EvdaVo.HydraTION.Models;

using EvdaVo.HydraTION.Services;

/// <summary>One downloaded track file, with the Spotify context it came from.</summary>
public sealed record DownloadRecord(
    string Title,
    string Artist,
    TimeSpan Duration,
    string SpotifyUrl,
    string SourcePlaylistName,
    string SourcePlaylistUrl,
    string FilePath,
    DateTimeOffset DownloadedAtUtc,
    // Downloaded = file saved; Hydrated = Soulseek lacked it, held for Brave Search fallback.
    string Status = "Downloaded",
    // Soulseek path context, persisted so "Free up space" can rebuild a SearchResponse for yeeting.
    string SourceUsername = "",
    string SourceFilename = "")
{
    /// <summary>Base name (without extension) matching <see cref="DownloaderPaths.TrackFileName"/> output.</summary>
    public string TrackBaseName => DownloaderPaths.TrackBaseName(Artist, Title);
}
