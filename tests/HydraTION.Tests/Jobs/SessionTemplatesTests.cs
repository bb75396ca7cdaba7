/*
 * Session templates through the program as Main joins it: an empty name is refused, two templates
 * are created (playlist and selection, with quality rules and filters), one without a target gets
 * an empty one, one is changed, the list gives each its run count (two runs recorded for one of
 * them), one is deleted, and an unknown id answers 404.
 */
using System.Net;
using EvdaVo.HydraTION.Data;
using HydraTION.Tests.Start;

namespace HydraTION.Tests.Jobs;

/// <summary>
/// Sits in StartCollection, so xUnit runs it one at a time with the other tests of that collection.
/// </summary>
[Collection(nameof(StartCollection))]
public sealed class SessionTemplatesTests
{
    [Fact]
    public async Task Templates_are_created_changed_listed_and_deleted()
    {
        using var app = new TempDashboard();
        // The same filters go to the requests below, except the PUT, which sends only
        // preferQuality.
        var filters = new { preferQuality = "flac", rejectQuality = "mp3 128", rejectPhrases = "radio edit", parallelism = 2 };

        // A whitespace-only name is refused, and the code comes back under textCode.
        var (status, body) = await app.Json(HttpMethod.Post, "/api/templates", new { name = " ", targetKind = "playlist", target = new { }, filters });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("template_name_required", body.GetProperty("textCode").GetString());

        // The surrounding spaces are trimmed from the name, so it is stored as "Friday".
        var (_, friday) = await app.Json(HttpMethod.Post, "/api/templates",
            new { name = " Friday ", targetKind = "playlist", target = new { playlistId = "pl-friday" }, filters });
        var (_, picked) = await app.Json(HttpMethod.Post, "/api/templates",
            new { name = "Picked", targetKind = "selection", target = new { items = new[] { new { spotifyId = "t1" } } }, filters });
        long fridayId = friday.GetProperty("id").GetInt64(), pickedId = picked.GetProperty("id").GetInt64();
        Assert.Equal("Friday", friday.GetProperty("name").GetString());
        (status, body) = await app.Json(HttpMethod.Post, "/api/templates", new { name = "Blank", targetKind = "playlist", filters });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(System.Text.Json.JsonValueKind.Object, body.GetProperty("target").ValueKind);

        (status, body) = await app.Json(HttpMethod.Put, $"/api/templates/{fridayId}",
            new { name = "Friday late", targetKind = "playlist", target = new { playlistId = "pl-late" }, filters = new { preferQuality = "wav" } });
        Assert.Equal(HttpStatusCode.OK, status);
        // The filters come back with PascalCase keys, such as PreferQuality.
        Assert.Equal("wav", body.GetProperty("filters").GetProperty("PreferQuality").GetString());

        // Opens the dashboard's database file directly to record runs. The cache row has the same
        // hash "h" that the sessions carry as IndexSnapshotHash.
        using (var db = new DownloaderDbContext(Path.Combine(app.Root.FullName, ".music", "downloader.sqlite")))
        {
            db.ResolvedIndexCache.Add(new ResolvedIndexCacheEntry { ContentHash = "h", Positions = "[]", ResolvedAt = DateTimeOffset.UtcNow });
            // Two sessions tied to Friday give it a runCount of 2. Picked has none, so its count
            // is 0.
            for (int i = 0; i < 2; i++)
                db.DownloadSessions.Add(new DownloadSession { TemplateId = fridayId, StartedAt = DateTimeOffset.UtcNow, BotVersion = "t", IndexSnapshotHash = "h", FiltersSnapshot = "{}" });
            await db.SaveChangesAsync();
        }
        (_, body) = await app.Json(HttpMethod.Get, "/api/templates");
        var runs = body.EnumerateArray().ToDictionary(t => t.GetProperty("id").GetInt64(), t => t.GetProperty("runCount").GetInt32());
        Assert.Equal(2, runs[fridayId]);
        Assert.Equal(0, runs[pickedId]);

        (status, _) = await app.Json(HttpMethod.Delete, $"/api/templates/{pickedId}");
        Assert.Equal(HttpStatusCode.OK, status);
        (status, body) = await app.Json(HttpMethod.Delete, $"/api/templates/{pickedId}");
        Assert.Equal(HttpStatusCode.NotFound, status);
        (status, _) = await app.Json(HttpMethod.Put, "/api/templates/999", new { name = "x", targetKind = "playlist", target = new { }, filters });
        Assert.Equal(HttpStatusCode.NotFound, status);
    }
}
