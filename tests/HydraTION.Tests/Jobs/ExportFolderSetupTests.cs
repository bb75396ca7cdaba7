/*
 * Export folder setup through the program as Main joins it: the folder check answers a writable
 * folder with no findings and refuses a missing path, a file and a system folder; with the manager
 * stand-in's root as the collection folder, the shared folder needs confirming, then the
 * acknowledgement and the shared-tag consent are stored, the folders' state shows both, and a
 * later settings save keeps them.
 */
using System.Net;
using HydraTION.Tests.Start;

namespace HydraTION.Tests.Jobs;

[Collection(nameof(StartCollection))]
public sealed class ExportFolderSetupTests
{
    [Fact]
    public async Task Folders_are_checked_and_the_shared_folder_is_accepted()
    {
        using var app = new TempDashboard();
        var writable = app.Root.CreateSubdirectory("collection").FullName;
        var file = Path.Combine(app.Root.FullName, "note.txt");
        File.WriteAllText(file, "x");
        var system = EvdaVo.HydraTION.Paths.SystemFolderList.Current().First(Directory.Exists);

        async Task<string> FirstCode(string path)
        {
            var (status, body) = await app.Json(HttpMethod.Post, "/api/export/validate-folder", new { path, role = "rekordbox", probeWrite = true });
            Assert.Equal(HttpStatusCode.OK, status);
            var errors = body.GetProperty("findings").EnumerateArray().Where(f => f.GetProperty("severity").GetString() == "error");
            return errors.Select(f => f.GetProperty("code").GetString()!).FirstOrDefault("valid");
        }
        Assert.Equal("valid", await FirstCode(writable));
        Assert.Equal("not_found", await FirstCode(Path.Combine(app.Root.FullName, "missing")));
        Assert.Equal("not_a_directory", await FirstCode(file));
        Assert.Equal("system_folder", await FirstCode(system));

        var shared = new { fieldPriorities = new { }, export = new { managerBaseUrl = StandIn.Url, collectionDirectory = StandIn.ManagerRoot } };
        var (status, body) = await app.Json(HttpMethod.Put, "/api/settings", shared);
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Equal("same_as_other_folder", body.GetProperty("warnings")[0].GetProperty("findings")[0].GetProperty("code").GetString());
        (status, _) = await app.Json(HttpMethod.Put, "/api/settings?confirmWarnings=true", shared);
        Assert.Equal(HttpStatusCode.OK, status);

        (status, _) = await app.Json(HttpMethod.Post, "/api/export/acknowledge-same-folder");
        Assert.Equal(HttpStatusCode.OK, status);
        (status, _) = await app.Json(HttpMethod.Post, "/api/export/shared-tag-consent", new { granted = true });
        Assert.Equal(HttpStatusCode.OK, status);
        (_, body) = await app.Json(HttpMethod.Get, "/api/export/tribase-folder");
        Assert.Equal("ok", body.GetProperty("state").GetString());
        Assert.True(body.GetProperty("sameFolderAcknowledged").GetBoolean());
        Assert.True(body.GetProperty("sharedTagConsentValid").GetBoolean());

        (status, body) = await app.Json(HttpMethod.Put, "/api/settings", shared);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(body.GetProperty("export").GetProperty("sharedFileTagConsent").GetProperty("granted").GetBoolean());
    }
}
