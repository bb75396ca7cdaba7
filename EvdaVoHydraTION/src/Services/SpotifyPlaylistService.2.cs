/*
 * Reads a Spotify playlist's tracks through SpotifyAPI.Web using Client Credentials. CreateAsync
 * fetches a token and is the only way to build an instance. GetTracksAsync normalizes its input
 * with ExtractPlaylistId, reads the playlist metadata once, then pages through all items, keeps
 * only full tracks and stamps each with the playlist's name and URL.
 */
using EvdaVo.HydraTION.Models;
using SpotifyAPI.Web;

// Odczyt playlisty Spotify (ID/URL) przez SpotifyAPI.Web (Client Credentials).

namespace EvdaVo.HydraTION.Services;

/// <summary>Pobiera tracki z playlisty Spotify.</summary>
public sealed class SpotifyPlaylistService
{
    private readonly SpotifyClient _client;

    private SpotifyPlaylistService(SpotifyClient client) => _client = client;

    /// <summary>Tworzy klienta uwierzytelnianego przez Client Credentials.</summary>
    public static async Task<SpotifyPlaylistService> CreateAsync(string clientId, string clientSecret, CancellationToken ct = default)
    {
        var config = SpotifyClientConfig.CreateDefault();
        var request = new ClientCredentialsRequest(clientId, clientSecret);
        // The token is fetched once and fixed into the configuration used by every later call.
        var response = await new OAuthClient(config).RequestToken(request, ct);
        return new SpotifyPlaylistService(new SpotifyClient(config.WithToken(response.AccessToken)));
    }

    /// <summary>Wyciąga ID playlisty z linku open.spotify.com/playlist/ID; inną wartość zwraca bez zmian.</summary>
    public static string ExtractPlaylistId(string playlistIdOrUrl)
    {
        // Input without this host is returned untouched, so a spotify: URI passes through as-is.
        if (!playlistIdOrUrl.Contains("open.spotify.com"))
            return playlistIdOrUrl; // samo ID
        var uri = new Uri(playlistIdOrUrl.Contains("://") ? playlistIdOrUrl : "https://" + playlistIdOrUrl);
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var index = Array.IndexOf(segments, "playlist");
        // Throws when "playlist" is missing or is the last segment, as in a link ending in
        // /playlist/.
        if (index == -1 || index + 1 >= segments.Length)
            throw new ArgumentException($"Nie udało się wyodrębnić ID playlisty z: {playlistIdOrUrl}");
        return segments[index + 1];
    }

    /// <summary>Pobiera wszystkie pozycje playlisty (paginacja przez SDK) i zwraca tylko utwory.</summary>
    public async Task<List<PlaylistTrack>> GetTracksAsync(string playlistIdOrUrl, CancellationToken ct = default)
    {
        var playlistId = ExtractPlaylistId(playlistIdOrUrl);

        var playlist = await _client.Playlists.Get(playlistId, ct);
        var playlistName = playlist.Name ?? playlistId;
        // Builds the link when ExternalUrls is null or lacks a "spotify" entry.
        var playlistUrl = playlist.ExternalUrls?.TryGetValue("spotify", out var url) == true
            ? url
            : $"https://open.spotify.com/playlist/{playlistId}";

        var tracks = new List<PlaylistTrack>();
        var firstPage = await _client.Playlists.GetPlaylistItems(playlistId, ct);
        // Paginate follows next-page links from the first page until none remain.
        await foreach (var item in _client.Paginate(firstPage, null, ct).WithCancellation(ct))
        {
            // Tylko utwory (FullTrack) — pomijamy odcinki podcastów itp.
            if (item.Track is not FullTrack track)
                continue;
            tracks.Add(new PlaylistTrack(
                Name: track.Name,
                ArtistNames: [.. track.Artists.Select(a => a.Name)],
                Duration: TimeSpan.FromMilliseconds(track.DurationMs),
                Id: track.Id,
                PlaylistName: playlistName,
                PlaylistUrl: playlistUrl));
        }
        return tracks;
    }
}
