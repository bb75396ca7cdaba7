/*
 * The client against a licence-server stand-in that always refuses: a malformed key never reaches
 * the server, every refusal or unverifiable answer maps to its outcome without storing a grant,
 * and the request goes out in snake_case.
 */
using System.Net;
using System.Text;
using EvdaVo.License.Client;

namespace HydraTION.Tests.License;

/// <summary>
/// Runs LicenseClient.ActivateAsync against an in-memory HttpMessageHandler that records the path
/// and body of the request it gets and answers with a fixed status and body. Each theory row checks
/// three things. The answer maps to one LicenseResult, with a retry_after given in seconds turned
/// into a TimeSpan. The client still reports NoKey and holds no refresh token. The request went to
/// /v1/activate with device_id and request_id in its JSON. A second test shows that a key failing
/// the format check gets its outcome without any request being sent.
/// </summary>
public sealed class LicenseClientRefusalTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test and each theory row, so every case starts from its
    /// own empty licence directory.
    /// </summary>
    private readonly TempLicenseDirectory _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// The last row is a 200 whose verdict the client does not accept; it maps to
    /// ServerUnavailable, the same as the 500 row, and stores nothing.
    /// </summary>
    [Theory]
    [InlineData(403, """{"code":"invalid_key"}""", LicenseOutcome.InvalidKey, null)]
    [InlineData(403, """{"code":"device_limit"}""", LicenseOutcome.DeviceLimit, null)]
    [InlineData(429, """{"code":"rate_limited","retry_after":30}""", LicenseOutcome.RateLimited, 30)]
    [InlineData(500, "", LicenseOutcome.ServerUnavailable, null)]
    [InlineData(200, """{"verdict":{"payload":"e30","sig":"AAAA"},"refresh_token":"t"}""", LicenseOutcome.ServerUnavailable, null)]
    public async Task Refusals_map_to_outcomes_and_grant_nothing(int status, string body, LicenseOutcome outcome, int? retryAfter)
    {
        var server = new RefusingServer((HttpStatusCode)status, body);
        var client = Client(server);

        // A key built by LicenseKeyTests.WellFormed passes the client's format check, so the
        // request actually reaches the handler.
        var result = await client.ActivateAsync(LicenseKeyTests.WellFormed());

        // The middle field of the expected result is null in every row; for example, 30 becomes
        // TimeSpan.FromSeconds(30), and a null retryAfter stays null.
        Assert.Equal(new LicenseResult(outcome, null, retryAfter is { } s ? TimeSpan.FromSeconds(s) : null), result);
        Assert.Equal(LicenseStatus.NoKey, client.GetStatus().Status);
        Assert.Null(client.ReadState().RefreshToken);
        Assert.Equal("/v1/activate", server.Path);
        // These checks match the quoted snake_case names in the raw request text, so the same
        // fields sent in camelCase would fail them.
        Assert.Contains("\"device_id\":", server.Body);
        Assert.Contains("\"request_id\":", server.Body);
    }

    [Fact]
    public async Task A_malformed_key_never_reaches_the_server()
    {
        var server = new RefusingServer(HttpStatusCode.Forbidden, "");
        Assert.Equal(LicenseOutcome.InvalidKeyFormat, (await Client(server).ActivateAsync("FLMI-2345")).Outcome);
        // Path is set only inside SendAsync, so null here shows the handler was never called.
        Assert.Null(server.Path);
    }

    private LicenseClient Client(RefusingServer server) => new(
        new HttpClient(server),
        new LicenseClientOptions
        {
            ServerUrl = new Uri("https://license.example"),
            App = new AppInfo("hydration", "test"),
            Os = new OsInfo("test", "x64"),
            KeySet = [],
            HostIsDebugBuild = false,
        },
        _dir.Directory);

    private sealed class RefusingServer(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public string? Path { get; private set; }
        public string Body { get; private set; } = "";

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only the absolute path is kept, so the check against /v1/activate does not depend on
            // the host in ServerUrl; a later request would overwrite it.
            Path = request.RequestUri!.AbsolutePath;
            Body = await request.Content!.ReadAsStringAsync(ct);
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }
}
