/*
 * Fetches a track, its album and up to two of its artists from the Spotify Web API, but only when
 * the query carries a Spotify track id. A client authenticated with client credentials is built on
 * the first call and reused by later ones; an optional injected HTTP client replaces the default
 * transport for both the token request and the API calls. Genres are pooled from the artists, the
 * year comes from the album release date, and a blank label becomes null.
 */
using SpotifyAPI.Web;
using SpotifyAPI.Web.Http;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Metadata;

// ============================================================================
// SPOTIFY PROVIDER — Client Credentials Flow (bez interakcji użytkownika):
// daje nam album (pełna data wydania → oryginalny rok), ISRC, etykietę
// oraz — pośrednio — GENRES. Spotify ma genres wyłącznie na poziomie
// artysty, więc doklejamy je z pierwszych 2 artystów utworu.
//
// Biblioteka: SpotifyAPI.Web — patrz NuGet "SpotifyAPI.Web".
// Klienta cache'ujemy w instancji.
// ============================================================================
public sealed class SpotifyMetadataProvider : IMetadataProvider
{
    private string _clientId;
    private string _clientSecret;
    private IHTTPClient? _httpClient; // opcjonalny klient HTTP (np. w testach)
    private SpotifyClient? _client;

    public SpotifyMetadataProvider(string clientId, string clientSecret, IHTTPClient? httpClient = null)
    {
        _clientId = clientId;
        _clientSecret = clientSecret;
        _httpClient = httpClient;
    }

    public string Name => "spotify";

    public async Task<MetadataFragment?> FetchAsync(MetadataQuery query, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(query.SpotifyTrackId)) return null;

        // Tworzenie clienta, jeśli nie istnieje.
        if (_client is null)
        {
            // The token is requested only when no client exists yet, and later calls reuse the
            // stored one.
            _client =  await CreateClientAsync();
        }
        var client = _client;

        var track = await client.Tracks.Get(query.SpotifyTrackId, cancellationToken);
        // The full album object is fetched because the label and release date are read from it.
        var album = await client.Albums.Get(track.Album.Id, cancellationToken);

        // Genres: z pierwszych 2 artystów.
        var genres = new List<string>();
        // Each artist costs one more request, so a track makes at most four API calls.
        foreach (var artist in track.Artists.Take(2))
        {
            var full = await client.Artists.Get(artist.Id, cancellationToken);
            genres.AddRange(full.Genres ?? new List<string>());
        }

        // Spotify zwraca release_date jako "YYYY", "YYYY-MM" lub "YYYY-MM-DD".
        int? year = album.ReleaseDate?.Length >= 4 && int.TryParse(album.ReleaseDate.Substring(0, 4), out var y) ? y : (int?)null;

        // Distinct keeps first occurrences in order: ["rock","pop"] and ["pop","indie"] give rock,
        // pop, indie; no genres at all gives null.
        var distinctGenres = genres.Count > 0 ? genres.Distinct().ToList() : null;
        var label = string.IsNullOrWhiteSpace(album.Label) ? null : album.Label;

        // ISRC and source URL are null when their keys are missing from the external-id and
        // external-URL maps.
        return new MetadataFragment(
            Genres: distinctGenres,
            Label: label,
            Year: year,
            Album: album.Name,
            Isrc: track.ExternalIds?.TryGetValue("isrc", out var isrc) == true ? isrc : null,
            Match: $"track {track.Id}",
            Url: track.ExternalUrls?.TryGetValue("spotify", out var url) == true ? url : null);
    }

    private async Task<SpotifyClient> CreateClientAsync()
    {
        var config = SpotifyClientConfig.CreateDefault();
        if (_httpClient is not null)
        {
            // The same config builds the OAuth client below, so the token request also goes
            // through the injected client.
            config = config.WithHTTPClient(_httpClient);
        }

        var request = new ClientCredentialsRequest(_clientId, _clientSecret);
        var response = await new OAuthClient(config).RequestToken(request);
        return new SpotifyClient(config.WithToken(response.AccessToken));
    }
}
