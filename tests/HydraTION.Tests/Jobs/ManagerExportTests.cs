/*
 * Export to the manager through the program as Main joins it, against the stand-in server's
 * manager backend (settings.json Export.ManagerBaseUrl; its root is StandIn.ManagerRoot), with the
 * legacy manager export switched on (MELDALIX_MANAGER_LEGACY=on). Two files are tagged, copied
 * under the root, hashed and registered, then leave the session; a third whose name is already
 * taken under the root is an entry of its own and stays. An unknown session and an unreachable
 * manager get the code's errors.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using HydraTION.Tests.Domain;
using HydraTION.Tests.Start;

namespace HydraTION.Tests.Jobs;

[Collection(nameof(StartCollection))]
public sealed class ManagerExportTests
{
    [Fact]
    public async Task Files_are_registered_and_leave_the_session()
    {
        using var app = new TempDashboard(("MELDALIX_MANAGER_LEGACY", "on"));
        var root = app.Root.FullName;
        var session = Directory.CreateDirectory(Path.Combine(root, ".music", "quarantine", "M1")).FullName;
        var artist = "Artist " + Guid.NewGuid().ToString("N")[..8];
        Mp3.Write(Path.Combine(session, artist + " - One.mp3"), 3);
        Mp3.Write(Path.Combine(session, artist + " - Two.mp3"), 4);
        Mp3.Write(Path.Combine(session, artist + " - Taken.mp3"), 5);
        File.WriteAllText(Path.Combine(StandIn.ManagerRoot, artist + " - Taken.mp3"), "already there");
        var settings = Path.Combine(root, ".music", "settings.json");
        void Settings(string managerUrl) => File.WriteAllText(settings, JsonSerializer.Serialize(new
        {
            fieldPriorities = new { }, tags = Array.Empty<string>(), kreacje = Array.Empty<object>(), djingStyles = Array.Empty<object>(),
            export = new { managerBaseUrl = managerUrl },
        }));
        Settings(StandIn.Url);
        var client = app.Client;
        var body = new { files = new[] { artist + " - One.mp3", artist + " - Taken.mp3", artist + " - Two.mp3" } };

        using var unknown = await client.PostAsJsonAsync("/api/sessions/NoSuchSession/export-to-manager", body);
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);

        using var response = await client.PostAsJsonAsync("/api/sessions/M1/export-to-manager", body);
        using var results = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var entries = results.RootElement.EnumerateArray().ToList();
        Assert.Equal([true, false, true], entries.Select(e => e.GetProperty("ok").GetBoolean()));
        Assert.Equal("manager_file_exists", entries[1].GetProperty("textCode").GetString());
        Assert.True(File.Exists(Path.Combine(session, artist + " - Taken.mp3")));
        Assert.False(File.Exists(Path.Combine(session, artist + " - One.mp3")));

        // The stand-in holds each copy's hash, registered under the id the answer gave.
        var copy = Path.Combine(StandIn.ManagerRoot, artist + " - One.mp3");
        var hash = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(copy)));
        using var imports = JsonDocument.Parse(await new HttpClient().GetStringAsync(StandIn.Url + "/api/import"));
        var import = imports.RootElement.EnumerateArray().Single(i => i.GetProperty("request").GetProperty("contentHashHex").GetString() == hash);
        Assert.Equal(entries[0].GetProperty("managerTrackId").GetInt64(), import.GetProperty("trackId").GetInt64());
        using (var db = new EvdaVo.HydraTION.Data.DownloaderDbContext(Path.Combine(root, ".music", "downloader.sqlite")))
            Assert.Contains(db.Tracks.ToList(), t => t.Artist == artist && t.Title == "One"
                && t.ManagerTrackId == import.GetProperty("trackId").GetInt64().ToString() && t.ExportedAt is not null);

        // A manager that does not answer: nothing is touched.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Settings($"http://localhost:{closedPort}");
        using var unreachable = await client.PostAsJsonAsync("/api/sessions/M1/export-to-manager", body);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, unreachable.StatusCode);
        Assert.True(File.Exists(Path.Combine(session, artist + " - Taken.mp3")));
    }
}
