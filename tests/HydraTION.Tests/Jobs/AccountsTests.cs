/*
 * Account credentials through the program as Main joins it (Debug build), kept in a temporary
 * user-secrets file. The five services are saved and shown as set without their secrets; each
 * connection test reaches its stand-in (Soulseek and Spotify locally, Discogs, Beatport and Cosine
 * on the stand-in server through the Metadata:* and Cosine:BaseUrl settings) and feeds the service
 * health; cleared Soulseek credentials fail their test with the code's message, and a wrong
 * Discogs token marks Discogs as failed.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using HydraTION.Tests.Start;
using static HydraTION.Tests.Jobs.TempDashboard;

namespace HydraTION.Tests.Jobs;

[Collection(nameof(StartCollection))]
public sealed class AccountsTests
{
    private static readonly string[] Services = ["soulseek", "spotify", "discogs", "beatport", "cosine"];

    [Fact]
    public async Task Save_test_and_clear_credentials()
    {
        using var env = new StandInEnvironment();
        using var app = new TempDashboard();
        var client = app.Client;

        using var empty = await Document(await client.GetAsync("/api/accounts"));
        Assert.False(empty.RootElement.GetProperty("complete").GetBoolean());

        using var saved = await client.PostAsJsonAsync("/api/accounts", CosineTests.Accounts("spotify-id", "spotify-secret", "dj", "soulseek-pass",
            StandIn.DiscogsToken, StandIn.BeatportUser, StandIn.BeatportPassword, StandIn.CosineApiKey));
        saved.EnsureSuccessStatusCode();
        var savedText = await saved.Content.ReadAsStringAsync();
        Assert.DoesNotContain("soulseek-pass", savedText);
        Assert.DoesNotContain(StandIn.CosineApiKey, savedText);
        using var view = await Document(await client.GetAsync("/api/accounts"));
        Assert.True(view.RootElement.GetProperty("complete").GetBoolean());
        Assert.True(view.RootElement.GetProperty("cosineClubHasKey").GetBoolean());
        Assert.Contains(StandIn.DiscogsToken, File.ReadAllText(env.SecretsPath));

        foreach (var service in Services)
            Assert.Equal((service, HttpStatusCode.OK), (service, (await client.PostAsync($"/api/accounts/test/{service}", null)).StatusCode));
        var states = await Health(client);
        Assert.All(Services, s => Assert.Equal((s, "Worked"), (s, states[s])));

        (await client.PostAsJsonAsync("/api/accounts/clear", new { spotify = false, soulseek = true, discogs = false, beatport = true })).EnsureSuccessStatusCode();
        using var cleared = await Document(await client.GetAsync("/api/accounts"));
        Assert.Equal(("", false), (cleared.RootElement.GetProperty("soulseekUsername").GetString(), cleared.RootElement.GetProperty("beatportHasPassword").GetBoolean()));
        using var soulseek = await client.PostAsync("/api/accounts/test/soulseek", null);
        Assert.Equal(HttpStatusCode.BadRequest, soulseek.StatusCode);
        Assert.Contains("msg.err.soulseek_not_configured", await soulseek.Content.ReadAsStringAsync());

        (await client.PostAsJsonAsync("/api/accounts", CosineTests.Accounts(discogs: "wrong-token"))).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/accounts/test/discogs", null)).StatusCode);
        states = await Health(client);
        Assert.Equal(("Error", "Worked"), (states["discogs"], states["cosine"]));
    }

    private static async Task<Dictionary<string, string>> Health(HttpClient client)
    {
        using var health = await Document(await client.GetAsync("/api/services/health"));
        return health.RootElement.GetProperty("services").EnumerateArray()
            .ToDictionary(s => s.GetProperty("service").GetString()!, s => s.GetProperty("state").GetString()!);
    }
}
