/*
 * Starts the program as Main joins it, through WebApplicationFactory<Program>, on a temporary data
 * folder (HYDRATION_ROOT), with the licence server at the stand-in and the subscription gate set to
 * enforce (the test build is Debug, where the gate would otherwise only observe). The page and
 * /api/status answer, and a state-changing route is refused with 403 license_required. The
 * settings go in through the process environment, so these tests run apart from the others.
 */
using System.Net;
using System.Text.Json;
using HydraTION.Tests.Jobs;

namespace HydraTION.Tests.Start;

[CollectionDefinition(nameof(StartCollection), DisableParallelization = true)]
public sealed class StartCollection;

[Collection(nameof(StartCollection))]
public sealed class StartTests : IDisposable
{
    private readonly TempDashboard _app = new(("License__SubscriptionEnforcement", "enforce"));

    public void Dispose() => _app.Dispose();

    [Fact]
    public async Task The_dashboard_page_answers()
    {
        var client = _app.Client;

        using var response = await client.GetAsync("/");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("text/html", response.Content.Headers.ContentType?.MediaType);
        Assert.Contains("<html", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task The_status_answers_with_the_data_folder()
    {
        var client = _app.Client;

        using var response = await client.GetAsync("/api/status");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var status = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.True(status.RootElement.GetProperty("queue_enabled").GetBoolean());
        Assert.StartsWith(_app.Root.FullName, status.RootElement.GetProperty("downloads_root").GetString());
        Assert.True(File.Exists(Path.Combine(_app.Root.FullName, ".music", "downloader.sqlite")));
    }

    [Fact]
    public async Task A_state_changing_route_needs_a_licence()
    {
        var client = _app.Client;

        using var response = await client.PostAsync("/api/sessions/run",
            new StringContent("{}", System.Text.Encoding.UTF8, "application/json"));

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal("license_required", body.RootElement.GetProperty("code").GetString());
    }
}
