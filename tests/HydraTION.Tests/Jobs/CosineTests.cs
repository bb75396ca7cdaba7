/*
 * The Cosine catalogue, playlists and media downloads through the program as Main joins it (Debug
 * build: the licence gate observes), with Cosine:BaseUrl at the stand-in's catalogue. Without a key
 * a search is refused with 401 and the journal's occurrence; with the key the search, track card,
 * similar tracks and lookup answer from the catalogue and an unknown id gets the 404 body; two
 * playlists are made, filled, emptied and one deleted; two downloads run through the yt-dlp
 * stand-in into the session folder, a third is cancelled and finished ones are cleared.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using HydraTION.Tests.Domain;
using HydraTION.Tests.Start;
using static HydraTION.Tests.Jobs.TempDashboard;

namespace HydraTION.Tests.Jobs;

/// <summary>
/// Tests in the StartCollection share its fixture, and xUnit does not run them in parallel with the
/// other classes in that collection.
/// </summary>
[Collection(nameof(StartCollection))]
public sealed class CosineTests
{
    private const string Harbour = "3f9c2a1e-5b7d-4c2e-9a41-0d6e8b1f2a01";
    private const string Copper = "3f9c2a1e-5b7d-4c2e-9a41-0d6e8b1f2a03";

    [Fact]
    public async Task Catalogue_playlists_and_downloads()
    {
        using var env = new StandInEnvironment();
        Mp3.Write(Path.Combine(env.VideoSource, "sampleVid01.mp3"), 2);
        Mp3.Write(Path.Combine(env.VideoSource, "sampleVid03.mp3"), 2);
        using var app = new TempDashboard();
        Directory.CreateDirectory(Path.Combine(app.Root.FullName, ".music"));
        File.WriteAllText(Path.Combine(app.Root.FullName, ".music", "settings.json"), JsonSerializer.Serialize(new
        {
            cosine = new { ytDlpPath = Path.Combine(AppContext.BaseDirectory, "stubs", "yt-dlp", "yt-dlp") },
        }));
        var client = app.Client;

        // No accounts are saved yet, so this search runs with no Cosine key.
        using var noKey = await client.GetAsync("/api/cosine/search?q=nova");
        Assert.Equal(HttpStatusCode.Unauthorized, noKey.StatusCode);
        // Document parses the refused body, and the using disposes the JsonDocument once the code
        // is read.
        using (var refused = await Document(noKey))
            Assert.Equal("HYD-030", refused.RootElement.GetProperty("code").GetString());

        (await client.PostAsJsonAsync("/api/accounts", Accounts(cosine: StandIn.CosineApiKey))).EnsureSuccessStatusCode();
        using var found = await Document(await client.GetAsync("/api/cosine/search?q=nova"));
        // The collection expression is compared in order, so the catalogue must answer Harbour
        // Lights before Salt Air.
        Assert.Equal(["Harbour Lights", "Salt Air"], found.RootElement.GetProperty("data").EnumerateArray().Select(t => t.GetProperty("title").GetString()));
        using var card = await Document(await client.GetAsync($"/api/cosine/tracks/{Copper}"));
        Assert.Equal("Kestrel Unit", card.RootElement.GetProperty("artist").GetString());
        using var unknown = await client.GetAsync("/api/cosine/tracks/no-such-track");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        // The text code is matched as a substring, so the check does not depend on how the 404
        // body is shaped.
        Assert.Contains("cosine_unknown_track", await unknown.Content.ReadAsStringAsync());
        // With limit=1 only one similar track comes back, and it must be Salt Air.
        using var similar = await Document(await client.GetAsync($"/api/cosine/tracks/{Harbour}/similar?limit=1"));
        Assert.Equal("Salt Air", similar.RootElement.GetProperty("data").GetProperty("similarTracks")[0].GetProperty("title").GetString());
        // The watch URL carries "?" and "=", so it is escaped to travel as a single query value.
        using var lookup = await Document(await client.GetAsync("/api/cosine/lookup?url=" + Uri.EscapeDataString("https://www.youtube.com/watch?v=sampleVid03")));
        Assert.Equal(Copper, lookup.RootElement.GetProperty("data")[0].GetProperty("id").GetString());

        // The first playlist sets isPublic to false and the second leaves it out.
        using var warmUp = await Document(await client.PostAsJsonAsync("/api/cosine/playlists", new { name = "Warm-up", isPublic = false }));
        using var peak = await Document(await client.PostAsJsonAsync("/api/cosine/playlists", new { name = "Peak hour" }));
        var warmUpId = warmUp.RootElement.GetProperty("id").GetInt64();
        var peakId = peak.RootElement.GetProperty("id").GetInt64();
        // A name of only whitespace is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/cosine/playlists", new { name = " " })).StatusCode);
        (await client.PostAsJsonAsync($"/api/cosine/playlists/{warmUpId}/tracks", new { trackId = Harbour })).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync($"/api/cosine/playlists/{warmUpId}/tracks", new { trackId = Copper })).EnsureSuccessStatusCode();
        (await client.DeleteAsync($"/api/cosine/playlists/{warmUpId}/tracks/{Harbour}")).EnsureSuccessStatusCode();
        // Harbour was added and then removed, so Copper is the only track left.
        using var detail = await Document(await client.GetAsync($"/api/cosine/playlists/{warmUpId}"));
        Assert.Equal([Copper], detail.RootElement.GetProperty("tracks").EnumerateArray().Select(t => t.GetProperty("id").GetString()));
        (await client.DeleteAsync($"/api/cosine/playlists/{peakId}")).EnsureSuccessStatusCode();
        using var list = await Document(await client.GetAsync("/api/cosine/playlists"));
        // Once Peak hour is deleted, the list holds only the Warm-up id.
        Assert.Equal([warmUpId], list.RootElement.GetProperty("data").EnumerateArray().Select(p => p.GetProperty("id").GetInt64()));

        (await client.PostAsJsonAsync("/api/cosine/downloads", new { trackId = Harbour, artist = "Nova Drift", title = "Harbour Lights", sessionLabel = "job" })).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync("/api/cosine/downloads", new { videoUri = "https://www.youtube.com/watch?v=sampleVid03", artist = "Kestrel Unit", title = "Copper Wire", sessionLabel = "job" })).EnsureSuccessStatusCode();
        // The third job's id is read from the reply so it can be cancelled at once. The assertions
        // below expect the cancel to reach it before it finishes.
        using var third = await Document(await client.PostAsJsonAsync("/api/cosine/downloads", new { videoUri = "https://www.youtube.com/watch?v=sampleVid01", artist = "Nova Drift", title = "Again", sessionLabel = "job" }));
        (await client.PostAsync($"/api/cosine/downloads/{third.RootElement.GetProperty("id").GetString()}/cancel", null)).EnsureSuccessStatusCode();
        // Cancelling an unknown job id answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/api/cosine/downloads/no-such-job/cancel", null)).StatusCode);
        // A request with no track, no video and empty names is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/cosine/downloads", new { artist = "", title = "" })).StatusCode);

        var jobs = await FinishedDownloads(client);
        // Order() sorts the states, so the check does not depend on the order the status route
        // lists jobs in.
        Assert.Equal(["Cancelled", "Done", "Done"], jobs.Select(j => j.GetProperty("state").GetString()).Order());
        foreach (var done in jobs.Where(j => j.GetProperty("state").GetString() == "Done"))
        {
            Assert.Equal(100, done.GetProperty("progress").GetDouble());
            // Finished files land in a session folder under the data folder's quarantine.
            Assert.StartsWith(Path.Combine(app.Root.FullName, ".music", "quarantine"), done.GetProperty("sessionDirectory").GetString());
            Assert.True(File.Exists(Path.Combine(done.GetProperty("sessionDirectory").GetString()!, done.GetProperty("fileName").GetString()!)));
        }
        (await client.PostAsync("/api/cosine/downloads/clear-finished", null)).EnsureSuccessStatusCode();
        // All three jobs had finished, the cancelled one included, so clear-finished leaves the
        // list empty.
        Assert.Empty(await Downloads(client));
    }

    /// <summary>
    /// Builds the /api/accounts body with each credential empty unless given. The anonymous members
    /// become the JSON field names, so soulseekPassword and beatportPassword keep their parameter
    /// names as they stand.
    /// </summary>
    internal static object Accounts(string spotifyId = "", string spotifySecret = "", string soulseekUser = "", string soulseekPassword = "",
        string discogs = "", string beatportUser = "", string beatportPassword = "", string cosine = "") => new
    {
        spotifyClientId = spotifyId, spotifyClientSecret = spotifySecret, soulseekUsername = soulseekUser,
        soulseekPassword, discogsToken = discogs, beatportUsername = beatportUser, beatportPassword, cosineClubApiKey = cosine,
    };

    /// <summary>
    /// Polls the status route until every job has a non-null finishedAtUtc.
    /// </summary>
    private static async Task<List<JsonElement>> FinishedDownloads(HttpClient client)
    {
        // Up to 200 polls 100 ms apart, so about 20 seconds plus request time before giving up.
        for (var i = 0; i < 200; i++)
        {
            var jobs = await Downloads(client);
            // All() is true on an empty list, so having no jobs also counts as finished.
            if (jobs.All(j => j.GetProperty("finishedAtUtc").ValueKind != JsonValueKind.Null)) return jobs;
            await Task.Delay(100);
        }
        throw new TimeoutException("The downloads did not finish.");
    }

    private static async Task<List<JsonElement>> Downloads(HttpClient client)
    {
        using var status = await Document(await client.GetAsync("/api/cosine/status"));
        // Each element is cloned because the JsonDocument is disposed when the method returns, and
        // plain elements would still point into it.
        return status.RootElement.GetProperty("downloads").EnumerateArray().Select(j => j.Clone()).ToList();
    }
}
