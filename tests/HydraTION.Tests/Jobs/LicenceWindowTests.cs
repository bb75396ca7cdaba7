/*
 * The licence window and the gate through the program as Main joins it, with the gate set to
 * enforce as in the Release start and the licence server at the stand-in, which refuses: a key with
 * a wrong checksum is refused with the format text before any request is prepared, a well-formed
 * key (built with the library's checksum) is refused by the server with its text and nothing is
 * stored; refresh and deactivate answer the no-key state; the first-run flag is kept. A
 * state-changing route answers 403 while reads and settings answer, the window follows the
 * language, a playlist put into the queue as Main created it stays pending, and the refresh service
 * keeps running. HOME is a temporary folder (StandInEnvironment), so the licence state lives there.
 */
using System.Net;
using System.Text.Json;
using EvdaVo.HydraTION.Dashboard.Licensing;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.Models;
using EvdaVo.License.Core;
using HydraTION.Tests.Start;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace HydraTION.Tests.Jobs;

[Collection(nameof(StartCollection))]
public sealed class LicenceWindowTests
{
    [Fact]
    public async Task The_window_refuses_keys_and_the_gate_blocks_only_state_changes()
    {
        using var standIns = new StandInEnvironment();
        var playlist = standIns.Playlist("LicenceGatePlaylistAAA", "Gate Set", ("Moss Engine", "Gate Song A", true), ("Moss Engine", "Gate Song B", true));
        using var app = new TempDashboard(("License__SubscriptionEnforcement", "enforce"));
        var state = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".landalor", "license-state.json");

        var window = await Json(app, HttpMethod.Get, "/api/license/status");
        Assert.Equal(("brak_klucza", true, false), (window.GetProperty("view").GetProperty("statusClassName").GetString(),
            window.GetProperty("readOnly").GetBoolean(), window.GetProperty("firstRunSeen").GetBoolean()));

        var body = LicenseKey.Alphabet[2..(2 + LicenseKey.RandomSymbols)];
        var key = LicenseKey.Prefix + body + LicenseKey.Checksum(body);
        var typo = key[..^1] + (key[^1] == 'Z' ? 'Y' : 'Z');
        var formatRefusal = await Json(app, HttpMethod.Post, "/api/license/activate", new { key = typo });
        Assert.False(formatRefusal.GetProperty("ok").GetBoolean());
        Assert.False(File.Exists(state));
        var serverRefusal = await Json(app, HttpMethod.Post, "/api/license/activate", new { key });
        Assert.False(serverRefusal.GetProperty("ok").GetBoolean());
        Assert.NotEqual(formatRefusal.GetProperty("message").GetString(), serverRefusal.GetProperty("message").GetString());
        using (var stored = JsonDocument.Parse(File.ReadAllText(state)))
            Assert.Equal((JsonValueKind.Null, JsonValueKind.Null), (stored.RootElement.GetProperty("verdict").ValueKind, stored.RootElement.GetProperty("refresh_token").ValueKind));
        foreach (var operation in new[] { "refresh", "deactivate" })
            Assert.False((await Json(app, HttpMethod.Post, "/api/license/" + operation)).GetProperty("ok").GetBoolean());
        await Json(app, HttpMethod.Post, "/api/license/first-run-seen");
        Assert.True((await Json(app, HttpMethod.Get, "/api/license/status")).GetProperty("firstRunSeen").GetBoolean());

        using var run = await app.Client.PostAsync("/api/sessions/run", new StringContent("{}", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.Forbidden, run.StatusCode);
        Assert.Equal(JsonValueKind.Array, (await Json(app, HttpMethod.Get, "/api/sessions")).ValueKind);
        await Json(app, HttpMethod.Get, "/api/settings");
        await Json(app, HttpMethod.Put, "/api/settings/language", new { language = "en" });
        Assert.Equal("No licence", (await Json(app, HttpMethod.Get, "/api/license/status")).GetProperty("view").GetProperty("title").GetString());
        await StandInEnvironment.SaveAccountsAsync(app);

        await app.Services.GetRequiredService<QueueHost>().EnqueueAsync(new DownloadRequest(playlist, "Gate Set", QualityFilter.Default), CancellationToken.None);
        await Task.Delay(TimeSpan.FromSeconds(3));
        var items = (await Json(app, HttpMethod.Get, "/api/queue")).GetProperty("items").EnumerateArray().ToList();
        Assert.Equal(2, items.Count);
        Assert.All(items, item => Assert.Equal("Pending", item.GetProperty("state").GetString()));
        var refresh = app.Services.GetServices<IHostedService>().OfType<LicenseRefreshService>().Single();
        Assert.False(refresh.ExecuteTask!.IsCompleted);
    }

    private static async Task<JsonElement> Json(TempDashboard app, HttpMethod method, string url, object? body = null)
    {
        var (status, answer) = await app.Json(method, url, body);
        Assert.Equal(HttpStatusCode.OK, status);
        return answer;
    }
}
