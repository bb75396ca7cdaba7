/*
 * The program as Main joins it (WebApplicationFactory<Program>) on a fresh temporary data folder
 * (HYDRATION_ROOT), with the licence server at the stand-in. The gate keeps the Debug build's own
 * default (observe), so state-changing routes run. The settings go in through the process
 * environment, so the tests using it share the start tests' non-parallel collection; Dispose puts
 * the variables back and removes the folder. Json sends a body and reads the answer; Services is
 * the host's container.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace HydraTION.Tests.Jobs;

internal sealed class TempDashboard : IDisposable
{
    private static readonly string[] Variables =
        ["HYDRATION_ROOT", "License__ServerUrl", "License__SubscriptionEnforcement"];

    private readonly Dictionary<string, string?> _saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    private readonly WebApplicationFactory<Program> _factory;

    public DirectoryInfo Root { get; } = Directory.CreateTempSubdirectory("hydration-job-");
    public HttpClient Client { get; }
    public IServiceProvider Services => _factory.Services;

    public TempDashboard()
    {
        Environment.SetEnvironmentVariable("HYDRATION_ROOT", Root.FullName);
        Environment.SetEnvironmentVariable("License__ServerUrl", StandIn.Url);
        Environment.SetEnvironmentVariable("License__SubscriptionEnforcement", null);
        _factory = new WebApplicationFactory<Program>();
        Client = _factory.CreateClient();
    }

    public async Task<(HttpStatusCode Status, JsonElement Body)> Json(HttpMethod method, string url, object? body = null)
    {
        using var request = new HttpRequestMessage(method, url);
        if (body is not null)
            request.Content = new StringContent(body as string ?? JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    public void Dispose()
    {
        Client.Dispose();
        _factory.Dispose();
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        Root.Delete(recursive: true);
    }
}
