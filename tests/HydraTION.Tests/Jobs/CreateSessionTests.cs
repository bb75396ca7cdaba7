/*
 * Creating a download session through the program as Main joins it, against the Spotify and
 * Soulseek stand-ins: a playlist link resolves to its tracks (an unknown playlist and a link of
 * another kind are refused), an ad hoc run saves its snapshot row and downloads the two shared
 * tracks into the session folder while the third ends NotFound, the tracks and the session show
 * them, a template run starts a session of its own (named as asked, or after the playlist when the
 * run has no body), and a CSV is previewed (duplicates, rejected
 * lines, a missing header, bad base64) and turned into a session whose tracks then download.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using HydraTION.Tests.Start;

namespace HydraTION.Tests.Jobs;

/// <summary>
/// Tests in the StartCollection share its fixture, and xUnit does not run them in parallel with the
/// other classes in that collection.
/// </summary>
[Collection(nameof(StartCollection))]
public sealed class CreateSessionTests
{
    [Fact]
    public async Task A_playlist_session_downloads_what_the_network_shares()
    {
        using var standIns = new StandInEnvironment();
        // The third tuple's false flag marks Silent Orbit, the track that ends NotFound below.
        var url = standIns.Playlist("FridaySet18PlaylistAAA", "Friday Set",
            ("Nora Vale", "Glass River", true), ("Kite Harbor", "Paper Moons", true), ("Moss Engine", "Silent Orbit", false));
        using var app = new TempDashboard();
        await StandInEnvironment.SaveAccountsAsync(app);

        var (status, body) = await app.Json(HttpMethod.Post, "/api/playlist/resolve", new { playlistUrl = url });
        Assert.Equal(HttpStatusCode.OK, status);
        // Resolving lists all three tracks in playlist order, including the one that later ends
        // NotFound.
        Assert.Equal(new[] { "Glass River", "Paper Moons", "Silent Orbit" }, body.EnumerateArray().Select(t => t.GetProperty("title").GetString()));
        (status, _) = await app.Json(HttpMethod.Post, "/api/playlist/resolve", new { playlistUrl = "https://open.spotify.com/playlist/NoSuchPlaylist18ZZZZZZ" });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        (status, _) = await app.Json(HttpMethod.Post, "/api/playlist/resolve", new { playlistUrl = "https://open.spotify.com/album/FridaySet18PlaylistAAA" });
        // The album link carries the same id as the playlist, so only the kind of link gets it
        // refused.
        Assert.Equal(HttpStatusCode.BadRequest, status);

        (status, body) = await app.Json(HttpMethod.Post, "/api/sessions/run", new
        {
            name = "ad hoc", targetKind = "playlist", target = new { playlistUrl = url }, filters = new { parallelism = 2 }, sessionName = "Friday",
        });
        Assert.Equal(HttpStatusCode.OK, status);
        // The queue result and the saved session row must name the same folder.
        var directory = body.GetProperty("queueResult").GetProperty("sessionDirectory").GetString()!;
        Assert.Equal(directory, body.GetProperty("session").GetProperty("sessionDirectory").GetString());
        // All three tracks are queued; whether a track is shared only shows once its download
        // runs.
        Assert.Equal(3, body.GetProperty("queueResult").GetProperty("added").GetInt32());

        var queue = await StandInEnvironment.QueueWhenIdleAsync(app);
        // Only Download items are kept, since the queue can also hold work of other kinds. Titles
        // are unique here, so they serve as dictionary keys.
        var states = queue.GetProperty("items").EnumerateArray().Where(i => i.GetProperty("kind").GetString() == "Download")
            .ToDictionary(i => i.GetProperty("title").GetString()!, i => i.GetProperty("state").GetString());
        Assert.Equal(("Downloaded", "Downloaded", "NotFound"), (states["Glass River"], states["Paper Moons"], states["Silent Orbit"]));
        // Downloaded files are named "Artist - Title.mp3".
        Assert.True(File.Exists(Path.Combine(directory, "Nora Vale - Glass River.mp3")));

        // Track rows appear after the downloads, so this polls up to 100 times, 100 ms apart, for
        // the two downloaded tracks. If they never appear, the assertion below fails.
        for (int i = 0; i < 100; i++)
        {
            (_, body) = await app.Json(HttpMethod.Get, "/api/tracks");
            if (body.GetArrayLength() == 2) break;
            await Task.Delay(100);
        }
        Assert.Equal(new[] { "Glass River", "Paper Moons" }, body.EnumerateArray().Select(t => t.GetProperty("title").GetString()));
        (status, body) = await app.Json(HttpMethod.Get, "/api/sessions/" + Uri.EscapeDataString(Path.GetFileName(directory)));
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal((2, 1), (body.GetProperty("summary").GetProperty("downloaded").GetInt32(), body.GetProperty("summary").GetProperty("notFound").GetInt32()));
        // Tracks are numbered 1 to 3 in playlist order, and the NotFound track keeps its number.
        Assert.Equal(new[] { 1, 2, 3 }, body.GetProperty("tracks").EnumerateArray().Select(t => t.GetProperty("number").GetInt32()));

        var (_, template) = await app.Json(HttpMethod.Post, "/api/templates", new { name = "Weekly", targetKind = "playlist", target = new { playlistUrl = url }, filters = new { } });
        (status, body) = await app.Json(HttpMethod.Post, $"/api/templates/{template.GetProperty("id").GetInt64()}/run", new { sessionName = "Saturday" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(template.GetProperty("id").GetInt64(), body.GetProperty("session").GetProperty("templateId").GetInt64());
        // The folder name ends with an underscore and the session name asked for.
        Assert.EndsWith("_Saturday", body.GetProperty("session").GetProperty("sessionDirectory").GetString());
        // The queue is left to go idle before the next run, so the two template sessions do not
        // overlap.
        await StandInEnvironment.QueueWhenIdleAsync(app);
        (status, body) = await app.Json(HttpMethod.Post, $"/api/templates/{template.GetProperty("id").GetInt64()}/run");
        Assert.Equal(HttpStatusCode.OK, status);
        // With no body the session is named after the playlist's title.
        Assert.EndsWith("_Friday Set", body.GetProperty("session").GetProperty("sessionDirectory").GetString());
        await StandInEnvironment.QueueWhenIdleAsync(app);

        var csv = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            "title,artist,duration\r\nGlass River,Nora Vale,0:05\r\nPaper Moons,Kite Harbor,0:06\r\nGlass River,Nora Vale,0:05\r\n,Nobody,0:05\r\n"));
        (status, body) = await app.Json(HttpMethod.Post, "/api/sessions/from-csv/preview", new { fileName = "crate.csv", contentBase64 = csv });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal((2, 4, 5), (body.GetProperty("count").GetInt32(), body.GetProperty("duplicates")[0].GetInt32(), body.GetProperty("rejected")[0].GetProperty("line").GetInt32()));
        var headerless = Convert.ToBase64String(Encoding.UTF8.GetBytes("Glass River,Nora Vale,0:05\r\n"));
        (_, body) = await app.Json(HttpMethod.Post, "/api/sessions/from-csv/preview", new { fileName = "bare.csv", contentBase64 = headerless });
        // Only the refusal code is checked here, not the status.
        Assert.Equal("missing_header", body.GetProperty("refused").GetString());
        (status, body) = await app.Json(HttpMethod.Post, "/api/sessions/from-csv/preview", new { fileName = "bad.csv", contentBase64 = "@@" });
        // "@@" is not valid base64, so the file cannot be decoded at all.
        Assert.Equal((HttpStatusCode.BadRequest, "invalid_file"), (status, body.GetProperty("code").GetString()));
        (status, body) = await app.Json(HttpMethod.Post, "/api/sessions/from-csv", new { fileName = "crate.csv", contentBase64 = csv });
        // The session holds the two distinct entries from the same CSV.
        Assert.Equal((HttpStatusCode.OK, 2), (status, body.GetProperty("entries").GetInt32()));
        (status, body) = await app.Json(HttpMethod.Post, $"/api/sessions/{body.GetProperty("folder").GetString()}/redownload", new { });
        // An empty redownload body queues both entries of the new session.
        Assert.Equal((HttpStatusCode.OK, 2), (status, body.GetProperty("added").GetInt32()));
        await StandInEnvironment.QueueWhenIdleAsync(app);
        // The folder is taken from the redownload reply, and Paper Moons must have been downloaded
        // into it.
        Assert.True(File.Exists(Path.Combine(body.GetProperty("sessionDirectory").GetString()!, "Kite Harbor - Paper Moons.mp3")));
    }
}
