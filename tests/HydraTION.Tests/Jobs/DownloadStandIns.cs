/*
 * Ground for the download job tests: the Spotify stand-in's data folder with playlists made here,
 * the Soulseek stand-in's shared folder with small 320 kbps MP3s (a track without a shared file has
 * no match on the network), a temporary home for the user-secrets file that POST /api/accounts
 * writes, and MusicBrainz at the stand-in server. Everything goes in through the process
 * environment, so it is made before the dashboard starts and put back on Dispose. QueueWhenIdle
 * polls GET /api/queue until no item is left unfinished.
 */
using System.Net;
using System.Text.Json;
using HydraTION.Tests.Domain;

namespace HydraTION.Tests.Jobs;

internal sealed class DownloadStandIns : IDisposable
{
    private static readonly string[] Variables =
        ["HOME", "SPOTIFY_STANDIN_DATA", "SOULSEEK_STANDIN_SHARE", "Metadata__MusicBrainzBaseUrl"];

    private readonly Dictionary<string, string?> _saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    private readonly TempFolder _dir = new();

    public DownloadStandIns()
    {
        Environment.SetEnvironmentVariable("HOME", _dir.Sub("home"));
        Environment.SetEnvironmentVariable("SPOTIFY_STANDIN_DATA", _dir.Sub("spotify"));
        Environment.SetEnvironmentVariable("SOULSEEK_STANDIN_SHARE", _dir.Sub("share"));
        Environment.SetEnvironmentVariable("Metadata__MusicBrainzBaseUrl", StandIn.Url + "/musicbrainz/ws/2");
        Write("albums/al1.json", new { id = "al1", name = "Night Paths", label = "Test Label", release_date = "2021-05-01" });
    }

    /// <summary>A playlist (id of 22 letters or digits) whose tracks last 5, 6, 7 … seconds, so no two files are alike.</summary>
    public string Playlist(string id, string name, params (string Artist, string Title, bool Shared)[] tracks)
    {
        var ids = new List<string>();
        foreach (var (artist, title, shared) in tracks)
        {
            var trackId = $"{id}-{ids.Count}";
            var seconds = 5 + ids.Count;
            ids.Add(trackId);
            Write($"tracks/{trackId}.json", new
            {
                id = trackId, name = title, duration_ms = seconds * 1000, artists = new[] { new { id = "ar1", name = artist } },
                album = new { id = "al1" }, external_urls = new { spotify = "https://open.spotify.com/track/" + trackId },
            });
            if (shared) Mp3.Write(Path.Combine(_dir.Path, "share", artist, $"{artist} - {title}.mp3"), seconds);
        }
        Write($"playlists/{id}.json", new { id, name, external_urls = new { spotify = "https://open.spotify.com/playlist/" + id }, track_ids = ids });
        return "https://open.spotify.com/playlist/" + id;
    }

    public static async Task SaveAccountsAsync(TempDashboard app)
    {
        var (status, _) = await app.Json(HttpMethod.Post, "/api/accounts", new
        {
            spotifyClientId = "client", spotifyClientSecret = "secret", soulseekUsername = "listener", soulseekPassword = "password",
        });
        Assert.Equal(HttpStatusCode.OK, status);
    }

    public static async Task<JsonElement> QueueWhenIdleAsync(TempDashboard app)
    {
        string[] final = ["Downloaded", "NotFound", "Failed", "Cancelled", "Skipped", "LowDisk", "Deduplicated"];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        while (true)
        {
            var (_, queue) = await app.Json(HttpMethod.Get, "/api/queue");
            if (queue.GetProperty("items").EnumerateArray().All(i => final.Contains(i.GetProperty("state").GetString())))
                return queue;
            await Task.Delay(200, timeout.Token);
        }
    }

    private void Write(string relative, object value)
    {
        var path = Path.Combine(_dir.Path, "spotify", relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value));
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        _dir.Dispose();
    }
}
