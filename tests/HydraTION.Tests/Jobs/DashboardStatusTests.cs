/*
 * The page, the translations, the status and diagnostics routes and the app stop, through the
 * program as Main joins it: the page carries the active language's pack, a pack answers with its
 * ETag and 304 on a repeat, an unknown language 404; status, bootstrap state, service health and
 * footer answer from the data folder, and the notices name the shipped packages with a licence file
 * one of them carries; every mapped route has its own class in the registry; the log file is found
 * under the data folder and is not revealed without an opener; a stop asked with restart under
 * systemd stops the host with exit code 3.
 */
using System.Net;
using System.Text.Json;
using HydraTION.Tests.Start;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace HydraTION.Tests.Jobs;

[Collection(nameof(StartCollection))]
public sealed class DashboardStatusTests
{
    [Fact]
    public async Task The_page_packs_status_and_diagnostics_answer_and_a_restart_stops_the_host()
    {
        using var app = new TempDashboard();
        var quarantine = Path.Combine(app.Root.FullName, ".music", "quarantine");

        foreach (var page in new[] { "/", "/index.html" })
            Assert.Contains("\"lang\":\"pl\"", await app.Client.GetStringAsync(page));
        using var en = await app.Client.GetAsync("/api/i18n/en");
        var etag = en.Headers.ETag!.Tag;
        using var repeat = new HttpRequestMessage(HttpMethod.Get, "/api/i18n/en") { Headers = { { "If-None-Match", etag } } };
        Assert.Equal(HttpStatusCode.NotModified, (await app.Client.SendAsync(repeat)).StatusCode);
        var (status, body) = await app.Json(HttpMethod.Get, "/api/i18n/xx");
        Assert.Equal((HttpStatusCode.NotFound, "unknown_language"), (status, body.GetProperty("code").GetString()));
        Assert.Equal(HttpStatusCode.OK, (await app.Json(HttpMethod.Put, "/api/settings/language", new { language = "en" })).Status);
        Assert.Contains($"\"version\":{etag}", await app.Client.GetStringAsync("/"));

        Assert.Equal(quarantine, (await app.Json(HttpMethod.Get, "/api/status")).Body.GetProperty("downloads_root").GetString());
        Assert.Equal(quarantine, (await app.Json(HttpMethod.Get, "/api/app/state")).Body.GetProperty("quarantineRoot").GetString());
        Assert.Equal(6, (await app.Json(HttpMethod.Get, "/api/services/health")).Body.GetProperty("services").GetArrayLength());
        Assert.Equal("off", (await app.Json(HttpMethod.Get, "/api/footer-status")).Body.GetProperty("stages").GetProperty("media").GetString());
        var notices = (await app.Json(HttpMethod.Get, "/api/third-party-licences")).Body.GetProperty("files").EnumerateArray()
            .ToDictionary(f => f.GetProperty("name").GetString()!, f => f.GetProperty("text").GetString()!);
        Assert.Contains("| TagLibSharp | 2.3.0 | LGPL-2.1-only |", notices["THIRD-PARTY.md"]);
        Assert.StartsWith("The MIT License", notices["licenses/Newtonsoft.Json/LICENSE.md"]);
        (_, body) = await app.Json(HttpMethod.Get, "/api/diagnostics/queue-wiring");
        Assert.True(body.GetProperty("journalAttachedToQueue").GetBoolean() && body.GetProperty("diskWriteHook").GetBoolean());
        (_, body) = await app.Json(HttpMethod.Get, "/api/diagnostics/operation-classes");
        Assert.All(body.EnumerateArray(), route => Assert.True(route.GetProperty("explicit").GetBoolean(), route.GetProperty("pattern").GetString()));

        var log = Path.Combine(app.Root.FullName, "logs", "dashboard.log");
        (_, body) = await app.Json(HttpMethod.Get, "/api/log-file");
        Assert.Equal((log, false), (body.GetProperty("path").GetString(), body.GetProperty("exists").GetBoolean()));
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        File.WriteAllText(log, "started\n");
        body = (await app.Json(HttpMethod.Get, "/api/log-file")).Body;
        Assert.Equal((true, 8L), (body.GetProperty("exists").GetBoolean(), body.GetProperty("size").GetInt64()));
        if (!OperatingSystem.IsMacOS())
            Assert.Equal("reveal_unavailable", (await app.Json(HttpMethod.Post, "/api/log-file/reveal")).Body.GetProperty("code").GetString());

        // Restart is offered only under systemd (INVOCATION_ID, no HYDRATION_ROOT) at the moment of the request.
        var invocation = Environment.GetEnvironmentVariable("INVOCATION_ID");
        var lifetime = app.Services.GetRequiredService<IHostApplicationLifetime>();
        try
        {
            Environment.SetEnvironmentVariable("HYDRATION_ROOT", null);
            Environment.SetEnvironmentVariable("INVOCATION_ID", "0123456789abcdef0123456789abcdef");
            (status, body) = await app.Json(HttpMethod.Post, "/api/app/restart", new { restart = true });
            Assert.Equal((HttpStatusCode.OK, true, 3), (status, body.GetProperty("restarting").GetBoolean(), Environment.ExitCode));
            Assert.True(lifetime.ApplicationStopping.IsCancellationRequested);
        }
        finally
        {
            Environment.ExitCode = 0;
            Environment.SetEnvironmentVariable("INVOCATION_ID", invocation);
            Environment.SetEnvironmentVariable("HYDRATION_ROOT", app.Root.FullName);
        }
    }
}
