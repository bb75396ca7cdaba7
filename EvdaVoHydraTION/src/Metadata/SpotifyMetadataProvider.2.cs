/*
 * Fetches a Spotify track by its ID, then its album and up to two of its artists. It turns them
 * into a fragment with album, label, year, ISRC and artist-level genres.
 */
using SpotifyAPI.Web;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Metadata;

/// <summary>
/// Spotify Web API (client credentials): ISRC/label/rok dokładnie, genre tylko na poziomie artysty.
/// BPM i keya tam nie ma.
/// </summary>
public sealed class SpotifyMetadataProvider : IMetadataProvider
{
    public SpotifyMetadataProvider(string clientId, string clientSecret)
    {
        _clientId = clientId;
        _clientSecret = clientSecret;
    }

    public string Name => "spotify";

    public async Task<MetadataFragment?> FetchAsync(MetadataQuery query, CancellationToken cancellationToken)
    {
        // Without a Spotify track ID there is nothing to look up, so the provider reports no
        // match.
        if (string.IsNullOrEmpty(query.SpotifyTrackId)) return null;

        // The client is created with a client-credentials token on first use and kept for later
        // calls.
        _client ??= await CreateClientAsync();
        var track = await _client.Tracks.Get(query.SpotifyTrackId, cancellationToken);
        var album = await _client.Albums.Get(track.Album.Id, cancellationToken);

        var genres = new List<string>();
        // Genres exist only on artists, so the first two artists' lists are concatenated and
        // deduplicated below.
        foreach (var artist in track.Artists.Take(2))
        {
            var full = await _client.Artists.Get(artist.Id, cancellationToken);
            genres.AddRange(full.Genres);
        }

        // The year is the first four characters of the release date, so "2019-06-14" gives 2019.
        int? year = album.ReleaseDate?.Length >= 4 && int.TryParse(album.ReleaseDate[..4], out var y) ? y : null;

        // MetadataService can copy the ISRC and album returned here into the query for later
        // providers.
        return new MetadataFragment(
            Genres: genres.Count > 0 ? genres.Distinct().ToList() : null,
            Styles: null,
            Bpm: null,
            Key: null,
            Label: string.IsNullOrWhiteSpace(album.Label) ? null : album.Label,
            CatalogNumber: null,
            Year: year,
            Album: album.Name,
            Country: null,
            Isrc: track.ExternalIds.TryGetValue("isrc", out var isrc) ? isrc : null,
            Match: "track " + track.Id,
            Url: track.ExternalUrls.TryGetValue("spotify", out var url) ? url : null);
    }

    private async Task<SpotifyClient> CreateClientAsync()
    {
        var config = SpotifyClientConfig.CreateDefault();
        var response = await new OAuthClient(config).RequestToken(
            new ClientCredentialsRequest(_clientId, _clientSecret));
        return new SpotifyClient(config.WithToken(response.AccessToken, "Bearer"));
    }

    private string _clientId;
    private string _clientSecret;
    private SpotifyClient? _client;
}
