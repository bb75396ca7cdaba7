/*
 * The error journal, admin reports and messages to the creator through the program as Main joins
 * it (Debug build), with CreatorMessage:Url and CreatorMessage:AccessKey in the user-secrets file
 * pointing at the stand-in. Two Cosine calls without a key are recorded under the known-error
 * catalogue's title; the user's text is stored, a pending occurrence is dismissed, the report is
 * written and its signal reaches the stand-in, mail and reveal answer as the code does off macOS;
 * a message reaches the stand-in and an empty one is refused; open-external has no opener here.
 * A second test holds the opener's rate limiter, as Main makes it, to refusing a burst.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.KnownErrors;
using HydraTION.Tests.Start;
using Microsoft.AspNetCore.Http;
using static HydraTION.Tests.Jobs.TempDashboard;

namespace HydraTION.Tests.Jobs;

[Collection(nameof(StartCollection))]
public sealed class ErrorReportsTests
{
    [Fact]
    public async Task Journal_reports_and_messages()
    {
        using var env = new StandInEnvironment(new Dictionary<string, string>
        {
            ["CreatorMessage:Url"] = StandIn.Url, ["CreatorMessage:AccessKey"] = StandIn.CreatorMessageKey,
        });
        using var app = new TempDashboard();
        var client = app.Client;
        var title = KnownErrorCatalog.LoadEmbedded().Entries.Single(e => e.Code == "HYD-030").Title;

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/cosine/search?q=nova")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/cosine/playlists")).StatusCode);
        using var journal = await Document(await client.GetAsync("/api/errors"));
        var recent = journal.RootElement.GetProperty("recent").EnumerateArray().ToList();
        Assert.Equal(["GET /api/cosine/playlists", "GET /api/cosine/search"], recent.Select(o => o.GetProperty("location").GetString()).Order());
        Assert.All(recent, o => Assert.Equal(title, o.GetProperty("title").GetString()));
        var searchId = recent.Single(o => o.GetProperty("location").GetString() == "GET /api/cosine/search").GetProperty("id").GetString();
        var pendingId = journal.RootElement.GetProperty("pending")[0].GetProperty("id").GetString();

        (await client.PostAsJsonAsync($"/api/errors/{searchId}/user-input", new { kind = "blokuje-funkcje", description = "Search fails" })).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"/api/errors/{searchId}/user-input", new { kind = "no-such-kind", description = "x" })).StatusCode);
        using var dismissed = await Document(await client.PostAsync($"/api/errors/{pendingId}/dismiss", null));
        Assert.True(dismissed.RootElement.GetProperty("ok").GetBoolean());
        using var after = await Document(await client.GetAsync("/api/errors"));
        Assert.DoesNotContain(after.RootElement.GetProperty("pending").EnumerateArray(), o => o.GetProperty("id").GetString() == pendingId);
        Assert.Contains(after.RootElement.GetProperty("recent").EnumerateArray(), o => o.GetProperty("userDescription").GetString() == "Search fails");

        using var report = await Document(await client.PostAsync($"/api/errors/{searchId}/report", null));
        Assert.True(report.RootElement.GetProperty("sent").GetBoolean());
        Assert.True(File.Exists(Path.Combine(report.RootElement.GetProperty("folder").GetString()!, report.RootElement.GetProperty("file").GetString()!)));
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync($"/api/errors/{searchId}/report/mail", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync($"/api/errors/{searchId}/report/reveal", null)).StatusCode);

        using var sent = await Document(await client.PostAsJsonAsync("/api/wiadomosc-do-tworcy", new { message = "Thanks for the Cosine panel", contact = "dj@example.org" }));
        Assert.True(sent.RootElement.GetProperty("sent").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/wiadomosc-do-tworcy", new { message = "  " })).StatusCode);
        var received = await Received();
        Assert.Contains(received, m => m.Contains("HYD-030") && m.Contains(title));
        Assert.Contains("Thanks for the Cosine panel", received);

        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/api/open-external", new { id = "cosine", param = "" })).StatusCode);
    }

    [Fact]
    public void The_opener_refuses_a_burst()
    {
        var limiter = new OpenRateLimiter(TimeSpan.FromSeconds(1));
        var opened = new List<string>();
        int Open()
        {
            var context = new DefaultHttpContext();
            context.Request.Host = new HostString("127.0.0.1:5151");
            context.Request.Headers.Origin = "http://127.0.0.1:5151";
            var result = ExternalLinksEndpoint.Handle("cosine", null, context.Request, true, limiter, url => { opened.Add(url); return true; }, _ => { });
            return ((IStatusCodeHttpResult)result).StatusCode ?? 200;
        }

        Assert.Equal([200, 429, 429], [Open(), Open(), Open()]);
        Assert.Single(opened);
    }

    private static async Task<List<string>> Received()
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, StandIn.Url + "/api/creator-message");
        request.Headers.Add("X-Dashboard-Secret", StandIn.CreatorMessageKey);
        using var records = await Document(await http.SendAsync(request));
        return records.RootElement.EnumerateArray().Select(r => r.GetProperty("message").GetString()!).ToList();
    }
}
