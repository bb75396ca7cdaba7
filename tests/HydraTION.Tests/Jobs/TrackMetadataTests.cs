/*
 * Track metadata through the program as Main joins it, with MusicBrainz, Discogs and Beatport at the
 * stand-in server (Metadata:*BaseUrl) and Spotify at its stand-in library: a playlist download ends
 * with the queue's automatic metadata fetch and its stored summary; on a session folder made here
 * (audio files and their index.csv rows) a file has no metadata until a refresh fetches it, where Discogs (a token it refuses) fails and the
 * others' results stay; PUT with a tag name the rules reject is refused, PATCH is stored and shown by
 * GET (a tag added again with other case and spaces is not stored twice); the bulk patch, the DJ profile and the fetch queue work on several files at once.
 */
using System.Net;
using System.Text.Json;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;
using HydraTION.Tests.Domain;
using HydraTION.Tests.Start;

namespace HydraTION.Tests.Jobs;

[Collection(nameof(StartCollection))]
public sealed class TrackMetadataTests
{
    [Fact]
    public async Task Metadata_is_fetched_edited_and_patched_in_bulk()
    {
        using var standIns = new StandInEnvironment();
        var url = standIns.Playlist("MetadataJob22Playlist1", "Job 22", ("Nova Drift", "Harbour Lights", true), ("Kestrel Unit", "Copper Wire", true));
        var artists = Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("SPOTIFY_STANDIN_DATA")!, "artists")).FullName;
        File.WriteAllText(Path.Combine(artists, "ar1.json"),
            JsonSerializer.Serialize(new { id = "ar1", name = "Nova Drift", genres = new[] { "deep house" } }));
        using var app = new TempDashboard();
        var (status, _) = await app.Json(HttpMethod.Post, "/api/accounts", new
        {
            spotifyClientId = "client", spotifyClientSecret = "secret", soulseekUsername = "listener", soulseekPassword = "password",
            discogsToken = "not-" + StandIn.DiscogsToken, beatportUsername = StandIn.BeatportUser, beatportPassword = StandIn.BeatportPassword,
            cosineClubApiKey = "",
        });
        Assert.Equal(HttpStatusCode.OK, status);

        // A download, then the queue's own metadata fetch with its summary.
        (status, _) = await app.Json(HttpMethod.Post, "/api/queue/playlist", new { playlist = url, sessionName = "Auto" });
        Assert.Equal(HttpStatusCode.OK, status);
        var downloads = (await MetadataSettledAsync(app)).Where(i => i.GetProperty("kind").GetString() == "Download").ToList();
        Assert.Equal(2, downloads.Count);
        Assert.All(downloads, i => Assert.Equal("Done", i.GetProperty("metadata").GetString()));
        Assert.All(downloads, i => Assert.Contains("spotify", i.GetProperty("metadataMessage").GetString()));

        // A session folder made here: the catalogue's tracks and one it doesn't know.
        var folder = Directory.CreateDirectory(Path.Combine(app.Root.FullName, ".music", "quarantine", "Demo")).FullName;
        string[] files = ["Nova Drift - Salt Air.wav", "Lumen & Ash - Paper Moons.wav", "Nobody - Nothing.wav"];
        foreach (var f in files) Wav.Write(Path.Combine(folder, f), 120, 3);
        var index = new DownloadIndexService(Path.Combine(folder, "index.csv"));
        foreach (var (artist, title, seconds) in new[] { ("Nova Drift", "Salt Air", 385), ("Lumen & Ash", "Paper Moons", 298) })
            index.Append(new DownloadRecord(title, artist, TimeSpan.FromSeconds(seconds), "", "Demo", "",
                Path.Combine(folder, $"{artist} - {title}.wav"), DateTimeOffset.UtcNow));
        var salt = "/api/sessions/Demo/metadata?file=" + Uri.EscapeDataString(files[0]);

        (status, var body) = await app.Json(HttpMethod.Get, salt);
        Assert.Equal(HttpStatusCode.NotFound, status);
        Assert.Equal("metadata_missing", body.GetProperty("textCode").GetString());

        (status, body) = await app.Json(HttpMethod.Post, salt);
        Assert.Equal(HttpStatusCode.OK, status);
        var providers = body.GetProperty("providers");
        Assert.Equal("Ok", providers.GetProperty("musicbrainz").GetProperty("status").GetString());
        Assert.Equal("Ok", providers.GetProperty("beatport").GetProperty("status").GetString());
        Assert.Equal("Error", providers.GetProperty("discogs").GetProperty("status").GetString());
        Assert.Equal("Tidal Lines", body.GetProperty("album").GetString());
        (_, body) = await app.Json(HttpMethod.Get, "/api/services/health");
        var health = body.GetProperty("services").EnumerateArray().ToDictionary(s => s.GetProperty("service").GetString()!, s => s.GetProperty("state").GetString());
        Assert.Equal("Error", health["discogs"]);
        Assert.Equal("Worked", health["beatport"]);

        (status, body) = await app.Json(HttpMethod.Put, salt, new { genres = new[] { "Deep House" }, bpm = 124.0, tags = new[] { "###" } });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("tag_name_invalid", body.GetProperty("code").GetString());
        (status, _) = await app.Json(HttpMethod.Put, salt, new { genres = new[] { "Deep House" }, bpm = 124.0, label = "Low Tide Records" });
        Assert.Equal(HttpStatusCode.OK, status);
        (status, _) = await app.Json(HttpMethod.Patch, salt, new { addTags = new[] { "sunset" }, favorited = true });
        Assert.Equal(HttpStatusCode.OK, status);
        await app.Json(HttpMethod.Patch, salt, new { addTags = new[] { " Sunset " } });
        (_, body) = await app.Json(HttpMethod.Get, salt);
        Assert.Equal(124.0, body.GetProperty("bpm").GetDouble());
        Assert.Equal("sunset", Assert.Single(body.GetProperty("tags").EnumerateArray()).GetString());
        Assert.True(body.GetProperty("favorited").GetBoolean());

        (status, body) = await app.Json(HttpMethod.Post, "/api/sessions/Demo/metadata/bulk",
            new { files = new[] { files[0], files[1], "Ghost - Track.wav" }, patch = new { markedForExport = true } });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(2, body.GetProperty("updated").GetInt32());
        Assert.Equal("Ghost - Track.wav", body.GetProperty("missing")[0].GetString());
        (status, body) = await app.Json(HttpMethod.Post, "/api/sessions/Demo/dj-profile/bulk",
            new { files = new[] { files[0], files[1] }, profile = new { style = "Warm-up", strength = 2, energy = 3 } });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(2, body.GetProperty("updated").GetInt32());
        (_, body) = await app.Json(HttpMethod.Get, "/api/sessions/Demo/metadata?file=" + Uri.EscapeDataString(files[1]));
        Assert.True(body.GetProperty("markedForExport").GetBoolean());
        Assert.Equal("Warm-up", body.GetProperty("djingStyleProfiles")[0].GetProperty("style").GetString());

        // Only the two files without fetched metadata are queued.
        (status, body) = await app.Json(HttpMethod.Post, "/api/sessions/Demo/metadata/queue", new { files = Array.Empty<string>(), mode = "missing" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(2, body.GetProperty("added").GetInt32());
        var fetched = (await MetadataSettledAsync(app)).Where(i => i.GetProperty("sessionName").GetString() == "Demo").ToList();
        Assert.Equal(2, fetched.Count);
        Assert.All(fetched, i => Assert.Equal("Done", i.GetProperty("metadata").GetString()));
        (_, body) = await app.Json(HttpMethod.Get, "/api/sessions/Demo/metadata?file=" + Uri.EscapeDataString(files[1]));
        Assert.Equal("Night Ferry", body.GetProperty("album").GetString());
    }

    /// <summary>The queue's items once every download is final and every downloaded file's metadata step has ended.</summary>
    private static async Task<List<JsonElement>> MetadataSettledAsync(TempDashboard app)
    {
        static bool Ended(JsonElement i) => i.GetProperty("metadata").GetString() is "Done" or "Error"
            || (i.GetProperty("kind").GetString() == "Download" && i.GetProperty("state").GetString() != "Downloaded");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        var items = (await StandInEnvironment.QueueWhenIdleAsync(app)).GetProperty("items").EnumerateArray().ToList();
        while (!items.All(Ended))
        {
            await Task.Delay(200, timeout.Token);
            items = (await StandInEnvironment.QueueWhenIdleAsync(app)).GetProperty("items").EnumerateArray().ToList();
        }
        return items;
    }
}
