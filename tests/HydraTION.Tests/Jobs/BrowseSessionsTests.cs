/*
 * Browsing sessions through the program as Main joins it: a playlist session downloads two shared
 * tracks from the Soulseek stand-in, then the session list, one session with its tracks (an
 * unknown name gets 404 unknown_session), the facts of its files, the audio stream (the original
 * file, byte for byte), its settings, the tracks by state (an unknown state is refused) and the
 * reveal answer where the system has no opener all answer as the code does.
 */
using System.Net;
using HydraTION.Tests.Start;

namespace HydraTION.Tests.Jobs;

[Collection(nameof(StartCollection))]
public sealed class BrowseSessionsTests
{
    [Fact]
    public async Task Sessions_their_tracks_and_files_can_be_browsed()
    {
        using var standIns = new StandInEnvironment();
        var url = standIns.Playlist("BrowseSessions11ListAA", "Browse Set",
            ("Nora Vale", "Glass River", true), ("Kite Harbor", "Paper Moons", true));
        using var app = new TempDashboard();
        var (directory, _) = await StandInEnvironment.RunPlaylistSessionAsync(app, url, "browse", "Browse");
        var session = "/api/sessions/" + Uri.EscapeDataString(Path.GetFileName(directory));

        var (status, body) = await app.Json(HttpMethod.Get, "/api/sessions");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(2, body.EnumerateArray().Single(s => s.GetProperty("directory").GetString() == directory).GetProperty("downloaded").GetInt32());
        (status, body) = await app.Json(HttpMethod.Get, session);
        Assert.Equal(new[] { "Glass River", "Paper Moons" }, body.GetProperty("tracks").EnumerateArray().Select(t => t.GetProperty("title").GetString()));
        (status, body) = await app.Json(HttpMethod.Get, "/api/sessions/No%20Such%20Session");
        Assert.Equal((HttpStatusCode.NotFound, "unknown_session"), (status, body.GetProperty("textCode").GetString()));

        const string file = "Nora Vale - Glass River.mp3";
        (status, body) = await app.Json(HttpMethod.Get, $"{session}/file-info?file={Uri.EscapeDataString(file)}");
        Assert.Equal(new FileInfo(Path.Combine(directory, file)).Length, body.GetProperty("facts").GetProperty("sizeBytes").GetInt64());
        (status, _) = await app.Json(HttpMethod.Get, $"{session}/file-info?file=Nobody.mp3");
        Assert.Equal(HttpStatusCode.NotFound, status);
        (_, body) = await app.Json(HttpMethod.Get, $"{session}/file-facts");
        Assert.Equal(new[] { 320, 320 }, body.GetProperty("files").EnumerateArray().Select(f => f.GetProperty("bitrateKbps").GetInt32()));
        Assert.InRange(body.GetProperty("files")[0].GetProperty("durationSeconds").GetDouble(), 4.5, 7.5);

        using (var audio = await app.Client.GetAsync($"{session}/audio?file={Uri.EscapeDataString(file)}"))
        {
            Assert.Equal("audio/mpeg", audio.Content.Headers.ContentType?.MediaType);
            Assert.Equal(await File.ReadAllBytesAsync(Path.Combine(directory, file)), await audio.Content.ReadAsByteArrayAsync());
        }
        (_, body) = await app.Json(HttpMethod.Get, $"{session}/settings");
        Assert.Equal(3, body.GetProperty("parallelism").GetInt32());
        (_, body) = await app.Json(HttpMethod.Get, "/api/tracks?state=accepted");
        Assert.Equal(2, body.GetArrayLength());
        (status, body) = await app.Json(HttpMethod.Get, "/api/tracks?state=Downloaded");
        Assert.Equal((HttpStatusCode.BadRequest, "unknown_track_state"), (status, body.GetProperty("textCode").GetString()));

        if (!OperatingSystem.IsMacOS())
        {
            (status, body) = await app.Json(HttpMethod.Post, $"{session}/reveal?file={Uri.EscapeDataString(file)}");
            Assert.Equal((HttpStatusCode.BadRequest, "reveal_folder_macos_only"), (status, body.GetProperty("textCode").GetString()));
        }
    }
}
