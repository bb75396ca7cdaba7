/*
 * The program as Main joins it (WebApplicationFactory<Program>) on a fresh temporary data folder
 * (HYDRATION_ROOT), with the licence server at the stand-in. The gate keeps the Debug build's own
 * default (observe), so state-changing routes run, unless the variables given (name, value) set it;
 * they go in after the defaults. The settings go in through the process environment, so the tests
 * using it share the start tests' non-parallel collection; Dispose puts the variables back and
 * removes the folder. The host starts at the first use of Client or Services, so files put under
 * Root before then are there at start. Json sends a body and reads the answer; Document reads an
 * answer's body.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using HydraTION.Tests.Domain;
using Microsoft.AspNetCore.Mvc.Testing;

namespace HydraTION.Tests.Jobs;

internal sealed class TempDashboard : IDisposable
{
    private readonly EnvironmentVariables _variables = new();
    private readonly WebApplicationFactory<Program> _factory;
    private HttpClient? _client;

    public DirectoryInfo Root { get; } = Directory.CreateTempSubdirectory("hydration-job-");
    public HttpClient Client => _client ??= _factory.CreateClient();
    public IServiceProvider Services => _factory.Services;

    public TempDashboard(params (string Name, string? Value)[] variables)
    {
        _variables.Set("HYDRATION_ROOT", Root.FullName);
        _variables.Set("License__ServerUrl", StandIn.Url);
        _variables.Set("License__SubscriptionEnforcement", null);
        foreach (var (name, value) in variables) _variables.Set(name, value);
        _factory = new WebApplicationFactory<Program>();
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

    public static async Task<JsonDocument> Document(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync());

    public void Dispose()
    {
        _client?.Dispose();
        _factory.Dispose();
        _variables.Dispose();
        Root.Delete(recursive: true);
    }
}
