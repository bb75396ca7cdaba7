/*
 * Queue control through the program as Main joins it: the settings clamp parallelism to the queue's
 * bounds and switch automatic metadata off, a playlist of eight shared tracks is enqueued into a
 * session at parallelism 1, and while they wait the last one is cancelled and another moved to the
 * top and to a position; an unknown id answers 404, cancel-all finishes what is left, a finished
 * item is removed, resume on a queue that is not paused answers 409, clear-finished empties the
 * list, and the event stream sent snapshots as the items changed.
 */
using System.Net;
using System.Text.Json;
using HydraTION.Tests.Start;

namespace HydraTION.Tests.Jobs;

[Collection(nameof(StartCollection))]
public sealed class QueueControlTests
{
    [Fact]
    public async Task Queued_items_are_reordered_cancelled_and_cleared_while_events_stream()
    {
        using var standIns = new StandInEnvironment();
        var url = standIns.Playlist("QueueJob19PlaylistBBBB", "Queue Set",
            Enumerable.Range(0, 8).Select(i => ("Moss Engine", $"Queue Song {(char)('A' + i)}", true)).ToArray());
        using var app = new TempDashboard();
        await StandInEnvironment.SaveAccountsAsync(app);

        var (status, body) = await app.Json(HttpMethod.Put, "/api/queue/settings", new { parallelism = 20, autoMetadata = false });
        Assert.Equal((8, false), (body.GetProperty("parallelism").GetInt32(), body.GetProperty("autoMetadata").GetBoolean()));
        (_, body) = await app.Json(HttpMethod.Put, "/api/queue/settings", new { parallelism = 0 });
        Assert.Equal(1, body.GetProperty("parallelism").GetInt32());

        using var events = await app.Client.GetAsync("/api/queue/events", HttpCompletionOption.ResponseHeadersRead);
        Assert.Equal("text/event-stream", events.Content.Headers.ContentType?.MediaType);
        using var stream = new StreamReader(await events.Content.ReadAsStreamAsync());

        (status, body) = await app.Json(HttpMethod.Post, "/api/queue/playlist", new { playlist = url, sessionName = "Queue Set", parallelism = 1 });
        Assert.Equal((HttpStatusCode.OK, 8), (status, body.GetProperty("added").GetInt32()));
        var ids = Items(await Snapshot(app)).Select(i => i.GetProperty("id").GetString()!).ToList();

        Assert.Equal(HttpStatusCode.OK, (await app.Json(HttpMethod.Post, $"/api/queue/{ids[7]}/cancel")).Status);
        Assert.Equal(HttpStatusCode.OK, (await app.Json(HttpMethod.Post, $"/api/queue/{ids[6]}/top")).Status);
        Assert.Equal(HttpStatusCode.OK, (await app.Json(HttpMethod.Post, $"/api/queue/{ids[5]}/move", new { position = 0 })).Status);
        var items = Items(await Snapshot(app));
        Assert.Equal(ids[5], items[0].GetProperty("id").GetString());
        Assert.True(items.FindIndex(i => i.GetProperty("id").GetString() == ids[6]) < items.FindIndex(i => i.GetProperty("id").GetString() == ids[4]));
        Assert.Equal("Cancelled", items.Single(i => i.GetProperty("id").GetString() == ids[7]).GetProperty("state").GetString());
        foreach (var route in new[] { "cancel", "top" })
            Assert.Equal(HttpStatusCode.NotFound, (await app.Json(HttpMethod.Post, $"/api/queue/no-such-item/{route}")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await app.Json(HttpMethod.Post, "/api/queue/no-such-item/move", new { position = 1 })).Status);

        (status, _) = await app.Json(HttpMethod.Post, "/api/queue/cancel-all");
        Assert.Equal(HttpStatusCode.OK, status);
        items = Items(await StandInEnvironment.QueueWhenIdleAsync(app));
        Assert.Contains(items, i => i.GetProperty("state").GetString() == "Cancelled");
        Assert.Equal(HttpStatusCode.OK, (await app.Json(HttpMethod.Post, $"/api/queue/{ids[7]}/remove")).Status);
        Assert.DoesNotContain(Items(await Snapshot(app)), i => i.GetProperty("id").GetString() == ids[7]);
        (status, body) = await app.Json(HttpMethod.Post, "/api/queue/resume");
        Assert.Equal((HttpStatusCode.Conflict, "queue_not_paused"), (status, body.GetProperty("textCode").GetString()));
        (status, body) = await app.Json(HttpMethod.Post, "/api/queue/clear-finished");
        Assert.Equal((HttpStatusCode.OK, 0), (status, body.GetProperty("items").GetArrayLength()));

        var sawCancelled = false;
        using var read = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        while (!sawCancelled && await stream.ReadLineAsync(read.Token) is { } line)
            sawCancelled = line.StartsWith("data: ") && line.Contains("\"Cancelled\"");
        Assert.True(sawCancelled);
    }

    private static async Task<JsonElement> Snapshot(TempDashboard app) => (await app.Json(HttpMethod.Get, "/api/queue")).Body;

    private static List<JsonElement> Items(JsonElement queue) => queue.GetProperty("items").EnumerateArray().ToList();
}
