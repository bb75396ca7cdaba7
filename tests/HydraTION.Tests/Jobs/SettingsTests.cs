/*
 * Settings, language and definition lists through the program as Main joins it: defaults on a new
 * data folder, a refused and a saved settings change (seen by GET and in the settings file), the
 * language switch and the texts that follow it, the re-import mode, and the kreacje and tag lists
 * (add, duplicate rename, order, delete, pin, usage count from quarantined sidecars).
 */
using System.Net;
using System.Text.Json;
using HydraTION.Tests.Start;

namespace HydraTION.Tests.Jobs;

[Collection(nameof(StartCollection))]
public sealed class SettingsTests
{
    [Fact]
    public async Task Settings_language_and_definitions_are_stored()
    {
        using var app = new TempDashboard();
        var settingsFile = Path.Combine(app.Root.FullName, ".music", "settings.json");

        var (status, body) = await app.Json(HttpMethod.Get, "/api/settings");
        Assert.Equal(HttpStatusCode.OK, status);
        // A new data folder reports fresh, and its default settings hold 8 setTimes entries.
        Assert.True(body.GetProperty("fresh").GetBoolean());
        Assert.Equal(8, body.GetProperty("settings").GetProperty("setTimes").GetArrayLength());

        (status, body) = await app.Json(HttpMethod.Put, "/api/settings", new { fieldPriorities = new { }, autoCheckIntervalHours = -3 });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("invalid_auto_check_interval", body.GetProperty("textCode").GetString());
        (status, _) = await app.Json(HttpMethod.Put, "/api/settings",
            new { fieldPriorities = new { genres = new[] { "discogs", "nope" } }, autoCheckIntervalHours = 12 });
        Assert.Equal(HttpStatusCode.OK, status);
        (_, body) = await app.Json(HttpMethod.Get, "/api/settings");
        Assert.Equal(12, body.GetProperty("settings").GetProperty("autoCheckIntervalHours").GetInt32());
        Assert.Equal("[\"discogs\"]", body.GetProperty("settings").GetProperty("fieldPriorities").GetProperty("genres").GetRawText());
        // The settings file is written indented, which puts a space after the colon.
        Assert.Contains("\"autoCheckIntervalHours\": 12", File.ReadAllText(settingsFile));

        (status, body) = await app.Json(HttpMethod.Put, "/api/settings/language", new { language = "xx" });
        Assert.Equal("invalid_language", body.GetProperty("code").GetString());
        (status, _) = await app.Json(HttpMethod.Put, "/api/settings/language", new { language = "en" });
        Assert.Equal(HttpStatusCode.OK, status);
        (_, body) = await app.Json(HttpMethod.Get, "/api/license/status");
        Assert.Equal("Deactivate the licence on this device?", body.GetProperty("texts").GetProperty("deactivateConfirm").GetString());

        (status, _) = await app.Json(HttpMethod.Put, "/api/settings/export/reimport-mode", new { mode = "safe" });
        Assert.Equal(HttpStatusCode.OK, status);
        // The re-import mode is saved straight into the settings file.
        Assert.Contains("\"reimportMode\": \"safe\"", File.ReadAllText(settingsFile));

        var (_, summer) = await app.Json(HttpMethod.Post, "/api/settings/definitions/kreacja", new { name = "Summer" });
        var (_, night) = await app.Json(HttpMethod.Post, "/api/settings/definitions/kreacja", new { name = "Night" });
        string summerId = summer.GetProperty("definition").GetProperty("id").GetString()!;
        string nightId = night.GetProperty("definition").GetProperty("id").GetString()!;
        (status, body) = await app.Json(HttpMethod.Patch, $"/api/settings/definitions/kreacja/{nightId}", new { name = "Summer" });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("duplicate_definition_name", body.GetProperty("code").GetString());
        (_, body) = await app.Json(HttpMethod.Put, "/api/settings/definitions/kreacja/order", new { ids = new[] { nightId, summerId } });
        Assert.Equal(nightId, body.GetProperty("definitions")[0].GetProperty("id").GetString());
        (_, body) = await app.Json(HttpMethod.Put, $"/api/settings/kreacje-pinned/{nightId}", new { pinned = true });
        Assert.Equal(nightId, body.GetProperty("kreacjePinned")[0].GetString());
        (_, body) = await app.Json(HttpMethod.Delete, $"/api/settings/definitions/kreacja/{summerId}");
        Assert.Equal(1, body.GetProperty("definitions").GetArrayLength());

        var (_, tag) = await app.Json(HttpMethod.Post, "/api/settings/definitions/tag", new { name = "Vocal" });
        string tagId = tag.GetProperty("definition").GetProperty("id").GetString()!;
        // Two sidecars go into a quarantined session, and only 01 carries the tag's id. The usage
        // check therefore finds 1 track among the 2 it scans.
        var session = Directory.CreateDirectory(Path.Combine(app.Root.FullName, ".music", "quarantine", "Set A"));
        File.WriteAllText(Path.Combine(session.FullName, "01.metadata.json"), JsonSerializer.Serialize(new { title = "One", tags = new[] { "Vocal" }, tagIds = new[] { tagId } }));
        File.WriteAllText(Path.Combine(session.FullName, "02.metadata.json"), JsonSerializer.Serialize(new { title = "Two" }));
        (_, body) = await app.Json(HttpMethod.Get, $"/api/settings/definition-usage?kind=tag&id={tagId}");
        Assert.Equal(1, body.GetProperty("tracks").GetInt32());
        Assert.Equal(2, body.GetProperty("scanned").GetInt32());
    }
}
