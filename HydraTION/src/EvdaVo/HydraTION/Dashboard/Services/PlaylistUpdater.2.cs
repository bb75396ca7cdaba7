using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Porównanie sesji z playlistą Spotify. Pobiera utwory playlisty zapisanej dla sesji i nakłada je
/// na sesję przez <see cref="SessionCatalog.ApplyPlaylist"/>. Działa na żądanie albo cyklicznie
/// (zob. <see cref="PlaylistCheckScheduler"/>).
/// </summary>
public sealed class PlaylistUpdater
{
    private readonly SessionCatalog _catalog;
    private readonly CredentialsStore _credentials;

    public PlaylistUpdater(SessionCatalog catalog, CredentialsStore credentials)
    {
        _catalog = catalog; _credentials = credentials;
    }

    public async Task<PlaylistUpdateResult> UpdateAsync(string sessionName, CancellationToken ct)
    {
        var session = _catalog.ListSessions().FirstOrDefault(s => s.Name == sessionName)
            ?? throw new FileNotFoundException("Nie ma takiej sesji.");
        if (session.PlaylistUrl == null) throw new InvalidOperationException("Ta sesja nie ma zapisanego linku do playlisty (brak session.json i pusty index.csv).");
        var credentials = _credentials.Current ?? throw new InvalidOperationException("Brak danych Spotify — uzupełnij Ustawienia.");
        // A new Spotify client is created on every call, and the client ID and secret are assumed
        // to be set once Current is non-null.
        var service = await SpotifyPlaylistService.CreateAsync(credentials.SpotifyClientId!, credentials.SpotifyClientSecret!, ct);
        var tracks = await service.GetTracksAsync(session.PlaylistUrl, ct);
        return _catalog.ApplyPlaylist(sessionName, tracks);
    }
}
