/*
 * The stand-ins the job tests start the program against, set up through the process environment
 * before the dashboard starts and put back on Dispose: a temporary HOME (where the licence state
 * lives) and user-secrets file (APPDATA, which the user-secrets path prefers over HOME; secrets
 * given here are written into it), the Cosine, MusicBrainz, Discogs and Beatport settings pointing
 * at the in-process stand-in server, the Spotify stand-in's data folder with playlists made here,
 * the Soulseek stand-in's shared folder with small 320 kbps MP3s (a track without a shared file
 * has no match on the network) and the yt-dlp stand-in's source folder. SaveAccountsAsync stores
 * Spotify and Soulseek accounts, RunPlaylistSessionAsync runs a playlist session to its end, and
 * QueueWhenIdleAsync polls GET /api/queue until no item is left unfinished.
 */
using System.Net;
using System.Reflection;
using System.Text.Json;
using HydraTION.Tests.Domain;
using Microsoft.Extensions.Configuration.UserSecrets;

namespace HydraTION.Tests.Jobs;

internal sealed class StandInEnvironment : IDisposable
{
    private readonly EnvironmentVariables _variables = new();
    private readonly TempFolder _dir = new();

    public string SecretsPath { get; }
    public string Share { get; }
    public string VideoSource { get; }

    public StandInEnvironment(object? secrets = null)
    {
        Share = _dir.Sub("share");
        VideoSource = _dir.Sub("videos");
        var appData = _dir.Sub("appdata");
        var id = typeof(Program).Assembly.GetCustomAttribute<UserSecretsIdAttribute>()!.UserSecretsId;
        SecretsPath = Path.Combine(appData, "Microsoft", "UserSecrets", id, "secrets.json");
        if (secrets is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SecretsPath)!);
            File.WriteAllText(SecretsPath, JsonSerializer.Serialize(secrets));
        }

        _variables.Set("HOME", _dir.Sub("home"));
        _variables.Set("APPDATA", appData);
        _variables.Set("Cosine__BaseUrl", StandIn.Url + "/cosine/api/v1");
        _variables.Set("Metadata__DiscogsBaseUrl", StandIn.Url + "/discogs");
        _variables.Set("Metadata__BeatportBaseUrl", StandIn.Url + "/beatport/v4");
        _variables.Set("Metadata__MusicBrainzBaseUrl", StandIn.Url + "/musicbrainz/ws/2");
        _variables.Set("SOULSEEK_STANDIN_SHARE", Share);
        _variables.Set("SPOTIFY_STANDIN_DATA", _dir.Sub("spotify"));
        _variables.Set("YTDLP_STANDIN_SOURCE", VideoSource);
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
            if (shared) Mp3.Write(Path.Combine(Share, artist, $"{artist} - {title}.mp3"), seconds);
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

    /// <summary>Saves the accounts, runs a playlist session and waits for the queue; gives the session folder and the run's answer.</summary>
    public static async Task<(string Directory, JsonElement Run)> RunPlaylistSessionAsync(TempDashboard app, string url, string name, string sessionName)
    {
        await SaveAccountsAsync(app);
        var (_, run) = await app.Json(HttpMethod.Post, "/api/sessions/run", new
        {
            name, targetKind = "playlist", target = new { playlistUrl = url }, filters = new { }, sessionName,
        });
        var directory = run.GetProperty("queueResult").GetProperty("sessionDirectory").GetString()!;
        await QueueWhenIdleAsync(app);
        return (directory, run);
    }

    public static async Task<JsonElement> QueueWhenIdleAsync(TempDashboard app)
    {
        string[] final = ["Downloaded", "NotFound", "Failed", "Cancelled", "Skipped"];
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
        _variables.Dispose();
        _dir.Dispose();
    }
}
