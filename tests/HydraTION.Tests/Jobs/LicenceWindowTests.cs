/*
 * The licence window and the gate through the program as Main joins it, with the gate set to
 * enforce as in the Release start and the licence server at the stand-in, which refuses: a key with
 * a wrong checksum is refused with the format text before any request is prepared, a well-formed
 * key (built with the library's checksum) is refused by the server with its text and nothing is
 * stored; refresh and deactivate answer the no-key state; the first-run flag is kept. A
 * state-changing route answers 403 while reads and settings answer, the window follows the
 * language, a playlist put into the queue as Main created it stays pending, and the refresh service
 * keeps running. HOME is a temporary folder (DownloadStandIns), so the licence state lives there.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using EvdaVo.HydraTION.Dashboard.Licensing;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.Models;
using EvdaVo.License.Core;
using HydraTION.Tests.Start;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace HydraTION.Tests.Jobs;

[Collection(nameof(StartCollection))]
public sealed class LicenceWindowTests
{
    private static readonly string[] Variables =
        ["HYDRATION_ROOT", "License__ServerUrl", "License__SubscriptionEnforcement"];

    [Fact]
    public async Task The_window_refuses_keys_and_the_gate_blocks_only_state_changes()
    {
        using var standIns = new DownloadStandIns();
        var playlist = standIns.Playlist("LicenceGatePlaylistAAA", "Gate Set", ("Moss Engine", "Gate Song A", true), ("Moss Engine", "Gate Song B", true));
        var saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
        var root = Directory.CreateTempSubdirectory("hydration-licence-");
        Environment.SetEnvironmentVariable("HYDRATION_ROOT", root.FullName);
        Environment.SetEnvironmentVariable("License__ServerUrl", StandIn.Url);
        Environment.SetEnvironmentVariable("License__SubscriptionEnforcement", "enforce");
        try
        {
            using var factory = new WebApplicationFactory<Program>();
            using var client = factory.CreateClient();
            var state = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".landalor", "license-state.json");

            var window = await Json(client, HttpMethod.Get, "/api/license/status");
            Assert.Equal(("brak_klucza", true, false), (window.GetProperty("view").GetProperty("statusClassName").GetString(),
                window.GetProperty("readOnly").GetBoolean(), window.GetProperty("firstRunSeen").GetBoolean()));

            var body = LicenseKey.Alphabet[2..(2 + LicenseKey.RandomSymbols)];
            var key = LicenseKey.Prefix + body + LicenseKey.Checksum(body);
            var typo = key[..^1] + (key[^1] == 'Z' ? 'Y' : 'Z');
            var formatRefusal = await Json(client, HttpMethod.Post, "/api/license/activate", new { key = typo });
            Assert.False(formatRefusal.GetProperty("ok").GetBoolean());
            Assert.False(File.Exists(state));
            var serverRefusal = await Json(client, HttpMethod.Post, "/api/license/activate", new { key });
            Assert.False(serverRefusal.GetProperty("ok").GetBoolean());
            Assert.NotEqual(formatRefusal.GetProperty("message").GetString(), serverRefusal.GetProperty("message").GetString());
            using (var stored = JsonDocument.Parse(File.ReadAllText(state)))
                Assert.Equal((JsonValueKind.Null, JsonValueKind.Null), (stored.RootElement.GetProperty("verdict").ValueKind, stored.RootElement.GetProperty("refresh_token").ValueKind));
            foreach (var operation in new[] { "refresh", "deactivate" })
                Assert.False((await Json(client, HttpMethod.Post, "/api/license/" + operation)).GetProperty("ok").GetBoolean());
            await Json(client, HttpMethod.Post, "/api/license/first-run-seen");
            Assert.True((await Json(client, HttpMethod.Get, "/api/license/status")).GetProperty("firstRunSeen").GetBoolean());

            using var run = await client.PostAsync("/api/sessions/run", new StringContent("{}", System.Text.Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.Forbidden, run.StatusCode);
            Assert.Equal(JsonValueKind.Array, (await Json(client, HttpMethod.Get, "/api/sessions")).ValueKind);
            await Json(client, HttpMethod.Get, "/api/settings");
            await Json(client, HttpMethod.Put, "/api/settings/language", new { language = "en" });
            Assert.Equal("No licence", (await Json(client, HttpMethod.Get, "/api/license/status")).GetProperty("view").GetProperty("title").GetString());
            await Json(client, HttpMethod.Post, "/api/accounts", new
            {
                spotifyClientId = "client", spotifyClientSecret = "secret", soulseekUsername = "listener", soulseekPassword = "password",
            });

            await factory.Services.GetRequiredService<QueueHost>().EnqueueAsync(new DownloadRequest(playlist, "Gate Set", QualityFilter.Default), CancellationToken.None);
            await Task.Delay(TimeSpan.FromSeconds(3));
            var items = (await Json(client, HttpMethod.Get, "/api/queue")).GetProperty("items").EnumerateArray().ToList();
            Assert.Equal(2, items.Count);
            Assert.All(items, item => Assert.Equal("Pending", item.GetProperty("state").GetString()));
            var refresh = factory.Services.GetServices<IHostedService>().OfType<LicenseRefreshService>().Single();
            Assert.False(refresh.ExecuteTask!.IsCompleted);
        }
        finally
        {
            foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value);
            root.Delete(recursive: true);
        }
    }

    private static async Task<JsonElement> Json(HttpClient client, HttpMethod method, string url, object? body = null)
    {
        using var request = new HttpRequestMessage(method, url);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await client.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var text = await response.Content.ReadAsStringAsync();
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }
}
