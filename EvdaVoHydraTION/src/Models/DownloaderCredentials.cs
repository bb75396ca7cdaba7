/*
 * Login details for both services; any field may be null.
 */
namespace EvdaVo.HydraTION.Models;

public sealed record DownloaderCredentials(
    string? SpotifyClientId,
    string? SpotifyClientSecret,
    string? SoulseekUsername,
    string? SoulseekPassword);
