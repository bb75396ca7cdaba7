/*
 * Archiving and restoring a session, and the prefix migration, through the program as Main joins
 * it. A downloaded session with one locked file is planned (the locked file is kept), archived with
 * the plan's files as confirmed (moved to the trash where the system has one, else deleted with
 * the plan's permanent mark), its removals show in the trace, a write to it then gets 409
 * session_archived, and it is restored (a second restore gets 409 session_not_archived). The
 * migration renames a file carrying a state code back to its bare name.
 */
using System.Net;
using System.Text.Json;
using HydraTION.Tests.Domain;
using HydraTION.Tests.Start;

namespace HydraTION.Tests.Jobs;

[Collection(nameof(StartCollection))]
public sealed class ArchiveSessionsTests
{
    [Fact]
    public async Task A_session_is_archived_and_restored_and_coded_names_are_migrated()
    {
        using var standIns = new StandInEnvironment();
        var url = standIns.Playlist("ArchiveSessions13ListA", "Archive Set",
            ("Nora Vale", "Glass River", true), ("Kite Harbor", "Paper Moons", true));
        using var app = new TempDashboard();
        var (directory, _) = await StandInEnvironment.RunPlaylistSessionAsync(app, url, "archive", "Archive");
        var session = "/api/sessions/" + Uri.EscapeDataString(Path.GetFileName(directory));
        await app.Json(HttpMethod.Post, $"{session}/lock", new { file = "Kite Harbor - Paper Moons.mp3", locked = true });

        // The plan tells while the queue still works on the session (its metadata step included).
        HttpStatusCode status;
        JsonElement plan;
        do (status, plan) = await app.Json(HttpMethod.Get, $"{session}/archive-plan");
        while (plan.GetProperty("downloadInProgress").GetBoolean());
        Assert.Equal(("Nora Vale - Glass River.mp3", "Kite Harbor - Paper Moons.mp3"),
            (plan.GetProperty("remove").EnumerateArray().Single().GetProperty("file").GetString(), plan.GetProperty("keep")[0].GetProperty("file").GetString()));
        var confirmed = plan.GetProperty("remove").EnumerateArray().Select(f => new
        {
            file = f.GetProperty("file").GetString(), size = f.GetProperty("size").GetInt64(),
            modified = f.GetProperty("modified").GetString(), permanent = f.GetProperty("permanent").GetBoolean(),
        });
        var (_, report) = await app.Json(HttpMethod.Post, $"{session}/archive", new { files = confirmed.Append(new { file = "Nobody.mp3", size = 1L, modified = "1", permanent = true }) });
        Assert.Equal((true, 1, 1), (report.GetProperty("complete").GetBoolean(), report.GetProperty("removed").GetInt32(), report.GetProperty("partial").GetInt32()));
        Assert.False(File.Exists(Path.Combine(directory, "Nora Vale - Glass River.mp3")));
        var (_, trace) = await app.Json(HttpMethod.Get, $"{session}/archive-trace");
        Assert.Equal("Nora Vale - Glass River.mp3", trace.GetProperty("files")[0].GetProperty("file").GetString());

        (status, var body) = await app.Json(HttpMethod.Post, $"{session}/lock", new { file = "Kite Harbor - Paper Moons.mp3", locked = false });
        Assert.Equal((HttpStatusCode.Conflict, "session_archived"), (status, body.GetProperty("code").GetString()));
        (status, _) = await app.Json(HttpMethod.Post, $"{session}/restore");
        Assert.Equal(HttpStatusCode.OK, status);
        (status, body) = await app.Json(HttpMethod.Post, $"{session}/restore");
        Assert.Equal((HttpStatusCode.Conflict, "session_not_archived"), (status, body.GetProperty("code").GetString()));
        (status, _) = await app.Json(HttpMethod.Post, $"{session}/lock", new { file = "Kite Harbor - Paper Moons.mp3", locked = false });
        Assert.Equal(HttpStatusCode.OK, status);

        var coded = Path.Combine(app.Root.FullName, ".music", "quarantine", "Coded");
        Mp3.Write(Path.Combine(coded, "K__Moss Engine - Silent Orbit.mp3"));
        (status, _) = await app.Json(HttpMethod.Post, "/api/prefix-migration/start");
        Assert.Equal(HttpStatusCode.OK, status);
        JsonElement migration;
        do (_, migration) = await app.Json(HttpMethod.Get, "/api/prefix-migration");
        while (migration.GetProperty("running").GetBoolean());
        Assert.Equal(1, migration.GetProperty("report").GetProperty("renamed").GetInt32());
        Assert.True(File.Exists(Path.Combine(coded, "Moss Engine - Silent Orbit.mp3")));
        (status, _) = await app.Json(HttpMethod.Post, "/api/prefix-migration/cancel");
        Assert.Equal(HttpStatusCode.OK, status);
    }
}
