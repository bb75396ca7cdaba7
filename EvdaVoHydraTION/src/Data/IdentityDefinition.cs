namespace EvdaVo.HydraTION.Data;

/// <summary>
/// How a track is named for the purposes of deciding whether this is a track already
/// known: its Spotify ID (exact, the preferred key), and — for a track without a usable
/// ID — its artist, title, and duration.
/// </summary>
public sealed record IdentityDefinition(
    string? SpotifyId,
    string Artist,
    string Title,
    int? DurationMs);
