/*
 * Editing a session through the program as Main joins it, on a playlist session whose two shared
 * tracks were downloaded from the Soulseek stand-in. Re-reading the playlist picks up a track
 * added to the Spotify stand-in's file, then flags a dropped track as a phantom, which is kept (a
 * locked one is refused with its skipped files); an alternative file is taken and another dropped;
 * settings are saved, the session row edited, a file attached to a track, prefixes set (a file not
 * in the session is refused), the missing track re-queued, its definition edited and a track made
 * a phantom by hand. An unknown session gets 404.
 */
using System.Net;
using System.Text.Json;
using HydraTION.Tests.Domain;
using HydraTION.Tests.Start;

namespace HydraTION.Tests.Jobs;

/// <summary>
/// Tests in the StartCollection share its fixture, and xUnit does not run them in parallel with the
/// other classes in that collection.
/// </summary>
[Collection(nameof(StartCollection))]
public sealed class EditSessionTests
{
    [Fact]
    public async Task A_session_is_updated_and_its_tracks_edited()
    {
        using var standIns = new StandInEnvironment();
        // The playlist id also prefixes its track ids: id-1 is Paper Moons and id-2 is Silent
        // Orbit, as the edits below use them.
        const string id = "EditSession20PlaylistA";
        var url = standIns.Playlist(id, "Edit Set", ("Nora Vale", "Glass River", true), ("Kite Harbor", "Paper Moons", true));
        using var app = new TempDashboard();
        var (directory, run) = await StandInEnvironment.RunPlaylistSessionAsync(app, url, "edit", "Edit");
        var session = "/api/sessions/" + Uri.EscapeDataString(Path.GetFileName(directory));
        const string glass = "Nora Vale - Glass River.mp3", paper = "Kite Harbor - Paper Moons.mp3";

        standIns.Playlist(id, "Edit Set", ("Nora Vale", "Glass River", true), ("Kite Harbor", "Paper Moons", true), ("Moss Engine", "Silent Orbit", false));
        var (status, body) = await app.Json(HttpMethod.Post, $"{session}/update");
        // The playlist now has 3 tracks, 1 of them new to the session.
        Assert.Equal((HttpStatusCode.OK, 3, 1), (status, body.GetProperty("playlistTotal").GetInt32(), body.GetProperty("new").GetInt32()));
        (status, _) = await app.Json(HttpMethod.Post, "/api/sessions/No%20Such%20Session/update");
        Assert.Equal(HttpStatusCode.NotFound, status);
        var playlistFile = Path.Combine(Environment.GetEnvironmentVariable("SPOTIFY_STANDIN_DATA")!, "playlists", id + ".json");
        File.WriteAllText(playlistFile, File.ReadAllText(playlistFile).Replace($"\"{id}-1\",", ""));
        (_, body) = await app.Json(HttpMethod.Post, $"{session}/update");
        // The next update finds Paper Moons gone and counts it as one new phantom.
        Assert.Equal(1, body.GetProperty("newPhantoms").GetInt32());

        await app.Json(HttpMethod.Post, $"{session}/lock", new { file = paper, locked = true });
        (status, body) = await app.Json(HttpMethod.Post, $"{session}/phantom", new { file = paper, status = "odrzucony" });
        // While Paper Moons is locked, the "odrzucony" status is refused with 409 and the file is
        // listed in skippedLocked.
        Assert.Equal((HttpStatusCode.Conflict, paper), (status, body.GetProperty("skippedLocked")[0].GetString()));
        await app.Json(HttpMethod.Post, $"{session}/lock", new { file = paper, locked = false });
        (status, _) = await app.Json(HttpMethod.Post, $"{session}/phantom", new { file = paper, status = "zachowany" });
        // After the unlock, the "zachowany" status is accepted.
        Assert.Equal(HttpStatusCode.OK, status);

        Mp3.Write(Path.Combine(directory, "_zamiennik", glass), 7);
        (status, body) = await app.Json(HttpMethod.Post, $"{session}/alternative/take", new { file = "_zamiennik/" + glass });
        // Taking the file from the _zamiennik subfolder answers with its bare name, the one it
        // takes over in the session.
        Assert.Equal((HttpStatusCode.OK, glass), (status, body.GetProperty("file").GetString()));
        Mp3.Write(Path.Combine(directory, "_zamiennik", paper), 8);
        (status, _) = await app.Json(HttpMethod.Post, $"{session}/alternative/drop", new { file = "_zamiennik/" + paper });
        Assert.Equal(HttpStatusCode.OK, status);

        await app.Json(HttpMethod.Put, $"{session}/settings", new { preferQuality = "flac", parallelism = 12 });
        (_, body) = await app.Json(HttpMethod.Get, $"{session}/settings");
        // The saved parallelism of 12 reads back as 8, while preferQuality keeps "flac".
        Assert.Equal(("flac", 8), (body.GetProperty("preferQuality").GetString(), body.GetProperty("parallelism").GetInt32()));
        // The edit route takes the numeric session id from the run reply, not the folder name.
        var sessionId = run.GetProperty("session").GetProperty("id").GetInt64();
        (status, _) = await app.Json(HttpMethod.Post, $"/api/sessions/{sessionId}/edit", new { field = "filters", newValue = new { preferQuality = "flac" }, diff = new { } });
        Assert.Equal(HttpStatusCode.OK, status);

        var (_, tracks) = await app.Json(HttpMethod.Get, "/api/tracks?state=accepted");
        var trackId = tracks.EnumerateArray().Single(t => t.GetProperty("title").GetString() == "Paper Moons").GetProperty("id").GetInt64();
        var mine = Mp3.Write(Path.Combine(app.Root.FullName, "mine.mp3"), 6);
        // The file goes up as a multipart field named "file", carrying the original file name.
        using (var form = new MultipartFormDataContent { { new ByteArrayContent(File.ReadAllBytes(mine)), "file", "mine.mp3" } })
        using (var attached = await app.Client.PostAsync($"/api/tracks/{trackId}/attach", form))
            Assert.Equal(HttpStatusCode.OK, attached.StatusCode);

        (status, _) = await app.Json(HttpMethod.Post, $"{session}/prefix", new { file = glass, prefix = "K" });
        Assert.Equal(HttpStatusCode.OK, status);
        (_, body) = await app.Json(HttpMethod.Post, $"{session}/prefix/bulk", new { files = new[] { paper, "Nobody.mp3" }, prefix = "Z" });
        // Bulk results come back in request order: Paper Moons succeeds and Nobody.mp3, which is
        // not in the session, fails.
        Assert.Equal(new[] { true, false }, body.EnumerateArray().Select(r => r.GetProperty("ok").GetBoolean()));

        (_, body) = await app.Json(HttpMethod.Post, $"{session}/redownload", new { scope = "missing" });
        // Silent Orbit is the only missing track, so the "missing" scope queues just one.
        Assert.Equal(1, body.GetProperty("added").GetInt32());
        // Waits for that download to settle before the definition edit.
        await StandInEnvironment.QueueWhenIdleAsync(app);
        (status, body) = await app.Json(HttpMethod.Post, $"{session}/definition", new { spotifyId = id + "-2", title = "Silent Orbit", artist = "Moss Engine", newTitle = "Silent Orbit (Extended)", newArtist = "Moss Engine" });
        Assert.Equal((HttpStatusCode.OK, true), (status, body.GetProperty("changed").GetBoolean()));

        (status, _) = await app.Json(HttpMethod.Post, $"{session}/make-phantom", new { file = glass });
        Assert.Equal(HttpStatusCode.OK, status);
        // Afterwards the file under its bare name is gone from the session folder.
        Assert.False(File.Exists(Path.Combine(directory, glass)));
    }
}
