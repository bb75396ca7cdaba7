/*
 * Reads the service's download intake root and submits a track for import over the supplied
 * HttpClient, returning the parsed JSON reply. Both calls go through SendAsync, which adds a token
 * header when a token file is readable, then through EnsureExpectedAsync, which turns any
 * non-success status into a ManagerRejectedException carrying the status and raw body. Network
 * failures become ManagerUnavailableException, while cancellation passes through unchanged.
 * ManagerTokenStore supplies the token from one given file, or from the first existing of two
 * profile paths.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvdaVo.HydraTION.I18n;

namespace EvdaVo.HydraTION.Manager;

/// <summary>
/// Authenticated client for the landaLor web Manager — the single-track ingestion path.
///
/// HydraTION is explicitly not a web client, but it is an API client of the Manager.
/// The Manager owns deduplication, canonical filename, storage placement and the single
/// import write — HydraTION only describes the file.
/// </summary>
public sealed class ManagerClient
{
    /// <summary>
    /// Request paths are relative, so this client must have a BaseAddress set or every send fails.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// When null, no token header is ever sent; otherwise the file is read again on each request.
    /// </summary>
    private readonly string? _tokenPath;

    /// <summary>
    /// Carries the Manager token.
    /// </summary>
    public const string TokenHeader = "X-Landalor-Token";

    /// <summary>
    /// Legacy token header name.
    /// </summary>
    public const string LegacyTokenHeader = "X-Falamia-Token";

    public ManagerClient(HttpClient http, string? tokenPath = null)
    {
        _http = http;
        _tokenPath = tokenPath;
    }

    /// <summary>
    /// Read the backend's configured download intake root (<c>GET
    /// /api/import/backend-root</c>).
    /// </summary>
    /// <exception cref="ManagerRejectedException">the Manager has no local
    /// <c>file-drop</c> backend configured (409)</exception>
    public async Task<string> GetBackendRootAsync(CancellationToken ct = default)
    {
        var response = await SendAsync(HttpMethod.Get, "/api/import/backend-root", null, ct);

        // Checked before EnsureExpectedAsync so that a 409 gets the specific no-local-backend
        // message instead of the generic rejection.
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            throw DomainError.Of(
                m => new ManagerRejectedException(m),
                "msg.err.manager_no_local_backend");

        await EnsureExpectedAsync(response, ct);

        var body = await response.Content.ReadFromJsonAsync<ManagerBackendRootResponse>(ct);
        // A missing body, a null RootHint and an empty string all fail here; hint is bound only
        // when its length is above zero.
        if (body?.RootHint is not { Length: > 0 } hint)
            throw DomainError.Of(
                m => new ManagerUnavailableException(m),
                "msg.err.manager_empty_response",
                ("endpoint", "/api/import/backend-root"));

        return hint;
    }

    public async Task<ManagerImportResult> ImportAsync(ManagerImportRequest request, CancellationToken ct = default)
    {
        var response = await SendAsync(HttpMethod.Post, "/api/import", JsonContent.Create(request), ct);
        await EnsureExpectedAsync(response, ct);

        // A JSON body of null deserializes to null and is reported as an empty response rather
        // than returned.
        return await response.Content.ReadFromJsonAsync<ManagerImportResult>(ct)
               ?? throw DomainError.Of(
                   m => new ManagerUnavailableException(m),
                   "msg.err.manager_empty_response",
                   ("endpoint", "/api/import"));
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken ct)
    {
        // Disposing the request also disposes the content passed in, so callers must not reuse it.
        using var request = new HttpRequestMessage(method, path) { Content = content };

        // A missing file or a token shorter than 32 characters leaves the header off rather than
        // failing, so the service decides whether to reject.
        if (_tokenPath is not null && ManagerTokenStore.TryRead(_tokenPath) is { } token)
            request.Headers.TryAddWithoutValidation(TokenHeader, token);

        try
        {
            return await _http.SendAsync(request, ct);
        }
        catch (OperationCanceledException)
        {
            // Rethrown unchanged so that cancellation, including HttpClient timeouts surfacing as
            // TaskCanceledException, is not reported as an unreachable service.
            throw;
        }
        catch (HttpRequestException ex)
        {
            // The original HttpRequestException is kept as the inner exception.
            throw DomainError.Of(m => new ManagerUnavailableException(m, ex), "msg.err.manager_unreachable");
        }
    }

    private static async Task EnsureExpectedAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (!response.IsSuccessStatusCode)
        {
            // The raw body becomes the detail, and the status is formatted as code plus name, e.g.
            // 400 becomes "400 BadRequest".
            var detail = await response.Content.ReadAsStringAsync(ct);
            throw DomainError.Of(
                m => new ManagerRejectedException(m),
                "msg.err.manager_rejected",
                ("status", $"{(int)response.StatusCode} {response.StatusCode}"),
                ("detail", detail));
        }
    }
}
