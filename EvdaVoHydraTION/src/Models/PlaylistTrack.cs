namespace EvdaVo.HydraTION.Models;

/// <summary>
/// A single track extracted from a Spotify playlist.
/// Primary and featured artists may both be present; the primary artist is Artists[0].
/// </summary>
public sealed record PlaylistTrack(
    string Title,
    IReadOnlyList<string> Artists,
    TimeSpan Duration,
    string SpotifyId,
    string SourcePlaylistName,
    string SourcePlaylistUrl)
{
    /// <summary>
    /// An empty Artists list gives an empty artist rather than throwing.
    /// </summary>
    public string PrimaryArtist => Artists.Count > 0 ? Artists[0] : string.Empty;

    /// <summary>
    /// With no artist the query begins with a space, e.g. " Song".
    /// </summary>
    public string SearchQuery => $"{PrimaryArtist} {Title}";
}
