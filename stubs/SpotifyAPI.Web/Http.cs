/*
 * Stand-in for the HTTP layer of the SpotifyAPI.Web library (namespace SpotifyAPI.Web.Http):
 * IHTTPClient, IRequest and IResponse, and the default client. That default, LocalSpotifyService,
 * takes the place of the Spotify accounts and Web API servers: it answers POST /api/token and
 * GET /v1/playlists/{id}, /v1/playlists/{id}/tracks, /v1/tracks/{id}, /v1/albums/{id} and
 * /v1/artists/{id} from the JSON files in the folder named by SPOTIFY_STANDIN_DATA (layout in
 * SpotifyClient.cs), with the API's status codes and error bodies. It opens no connection.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SpotifyAPI.Web.Http
{
    public interface IHTTPClient : IDisposable
    {
        Task<IResponse> DoRequest(IRequest request, CancellationToken cancel);
        void SetRequestTimeout(TimeSpan timeout);
    }

    public interface IRequest
    {
        Uri? BaseAddress { get; }
        /// <summary>Absolute, or relative to <see cref="BaseAddress"/>.</summary>
        Uri Endpoint { get; }
        HttpMethod Method { get; }
        IDictionary<string, string>? Parameters { get; }
        IDictionary<string, string> Headers { get; }
        /// <summary>Form fields for the token request; null otherwise.</summary>
        object? Body { get; }
    }

    public interface IResponse
    {
        HttpStatusCode StatusCode { get; }
        IReadOnlyDictionary<string, string> Headers { get; }
        /// <summary>The JSON text.</summary>
        object? Body { get; }
    }
}

namespace SpotifyAPI.Web
{
    using SpotifyAPI.Web.Http;

    internal sealed record Request(Uri? BaseAddress, Uri Endpoint, HttpMethod Method, IDictionary<string, string>? Parameters,
        IDictionary<string, string> Headers, object? Body) : IRequest;

    internal sealed record Response(HttpStatusCode StatusCode, IReadOnlyDictionary<string, string> Headers, object? Body) : IResponse;

    internal sealed class LocalSpotifyService : IHTTPClient
    {
        private const string DataVariable = "SPOTIFY_STANDIN_DATA";
        private const int TokenSeconds = 3600;
        private const int MaxLimit = 100;

        /// <summary>Tokens this process has issued, with their expiry.</summary>
        private static readonly ConcurrentDictionary<string, DateTimeOffset> Issued = new();

        public void SetRequestTimeout(TimeSpan timeout)
        {
            // Answers come from local files at once; there is nothing to time out.
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Cancellation is checked only here, before routing. Each answer is built synchronously
        /// and handed back as an already completed task, so unlike the library's own client, a
        /// request cannot be cancelled once it is under way.
        /// </summary>
        public Task<IResponse> DoRequest(IRequest request, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            var uri = request.Endpoint.IsAbsoluteUri ? request.Endpoint : new Uri(request.BaseAddress!, request.Endpoint);
            var query = QueryOf(uri, request.Parameters);
            var path = uri.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();

            IResponse response = path switch
            {
                ["api", "token"] when request.Method == HttpMethod.Post => Token(request),
                ["v1", ..] when TokenProblem(request) is { } problem => Error(HttpStatusCode.Unauthorized, problem),
                ["v1", ..] when DataRoot() is null => Error(HttpStatusCode.ServiceUnavailable, $"{DataVariable} names no existing folder"),
                ["v1", "playlists", var id] => Playlist(id, query),
                ["v1", "playlists", var id, "tracks" or "items"] => PlaylistItems(id, query, uri),
                ["v1", "tracks" or "albums" or "artists", var id] => ReadFile(path[1], id) is { } json
                    ? Ok(json)
                    : NotFound(id),
                _ => Error(HttpStatusCode.NotFound, "Service not found"),
            };
            return Task.FromResult(response);
        }

        private static IResponse Token(IRequest request)
        {
            string? credentials = null;
            if (request.Headers.TryGetValue("Authorization", out var auth) && auth.StartsWith("Basic ", StringComparison.Ordinal))
            {
                try { credentials = Encoding.UTF8.GetString(Convert.FromBase64String(auth["Basic ".Length..])); }
                catch (FormatException) { }
            }
            int colon = credentials?.IndexOf(':') ?? -1;
            bool grant = request.Body is IDictionary<string, string> form && form.TryGetValue("grant_type", out var type) && type == "client_credentials";
            if (!grant)
                return Json(HttpStatusCode.BadRequest, new JObject { ["error"] = "unsupported_grant_type", ["error_description"] = "grant_type must be client_credentials" });
            // Any non-empty id and secret around a colon earn a token, because neither is checked
            // against a registered application; the Spotify accounts service refuses unknown
            // clients with invalid_client.
            if (colon <= 0 || colon == credentials!.Length - 1)
                return Json(HttpStatusCode.BadRequest, new JObject { ["error"] = "invalid_client", ["error_description"] = "Invalid client" });

            var token = Convert.ToHexString(Guid.NewGuid().ToByteArray());
            Issued[token] = DateTimeOffset.UtcNow.AddSeconds(TokenSeconds);
            return Json(HttpStatusCode.OK, new JObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = TokenSeconds });
        }

        /// <summary>Why a Web API request is not authorised, or null when its Bearer token is valid.</summary>
        private static string? TokenProblem(IRequest request)
        {
            if (!request.Headers.TryGetValue("Authorization", out var auth) || !auth.StartsWith("Bearer ", StringComparison.Ordinal))
                return "No token provided";
            if (!Issued.TryGetValue(auth["Bearer ".Length..], out var expires))
                return "Invalid access token";
            return expires < DateTimeOffset.UtcNow ? "The access token expired" : null;
        }

        private static IResponse Playlist(string id, IReadOnlyDictionary<string, string> query)
        {
            if (ReadFile("playlists", id) is not { } json) return NotFound(id);
            var playlist = JObject.Parse(json);
            playlist.Remove("track_ids");
            if (query.TryGetValue("fields", out var fields) && fields.Length > 0)
            {
                // Only a comma-separated list of top-level property names is understood, not the
                // Web API's nested field syntax. With fields=tracks.items(track(name)), the single
                // entry matches no property name, so every property is removed.
                var wanted = fields.Split(',', StringSplitOptions.TrimEntries);
                foreach (var property in playlist.Properties().Where(p => !wanted.Contains(p.Name)).ToList())
                    property.Remove();
            }
            return Json(HttpStatusCode.OK, playlist);
        }

        private static IResponse PlaylistItems(string id, IReadOnlyDictionary<string, string> query, Uri uri)
        {
            if (ReadFile("playlists", id) is not { } json) return NotFound(id);
            var trackIds = JObject.Parse(json)["track_ids"]?.Values<string>().ToList() ?? [];
            int offset = query.TryGetValue("offset", out var o) && int.TryParse(o, CultureInfo.InvariantCulture, out var ov) ? ov : 0;
            int limit = query.TryGetValue("limit", out var l) && int.TryParse(l, CultureInfo.InvariantCulture, out var lv) ? lv : MaxLimit;
            if (offset < 0 || limit < 1 || limit > MaxLimit)
                return Error(HttpStatusCode.BadRequest, "Invalid limit or offset");

            var items = new JArray(trackIds.Skip(offset).Take(limit).Select(trackId =>
                new JObject { ["track"] = trackId is not null && ReadFile("tracks", trackId) is { } track ? JObject.Parse(track) : null }));
            string? next = offset + limit < trackIds.Count
                ? new UriBuilder(uri) { Query = $"offset={offset + limit}&limit={limit}" }.Uri.AbsoluteUri
                : null;
            return Json(HttpStatusCode.OK, new JObject
            {
                ["items"] = items, ["offset"] = offset, ["limit"] = limit, ["total"] = trackIds.Count, ["next"] = next,
            });
        }

        private static string? DataRoot() =>
            Environment.GetEnvironmentVariable(DataVariable) is { Length: > 0 } root && Directory.Exists(root) ? root : null;

        /// <summary>The text of &lt;collection&gt;/&lt;id&gt;.json, or null for an unknown or malformed id.</summary>
        private static string? ReadFile(string collection, string id)
        {
            if (id.Length == 0 || !id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') || DataRoot() is not { } root)
                return null;
            var path = Path.Combine(root, collection, id + ".json");
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        private static Dictionary<string, string> QueryOf(Uri uri, IDictionary<string, string>? parameters)
        {
            var query = new Dictionary<string, string>();
            foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=', 2);
                query[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
            }
            foreach (var (key, value) in parameters ?? new Dictionary<string, string>())
                query[key] = value;
            return query;
        }

        private static IResponse Ok(string json) => Respond(HttpStatusCode.OK, json);

        private static IResponse NotFound(string id) => Error(HttpStatusCode.NotFound, $"Resource not found: {id}");

        private static IResponse Error(HttpStatusCode status, string message) =>
            Json(status, new JObject { ["error"] = new JObject { ["status"] = (int)status, ["message"] = message } });

        private static IResponse Json(HttpStatusCode status, JObject body) => Respond(status, body.ToString(Newtonsoft.Json.Formatting.None));

        /// <summary>
        /// The only headers returned are Content-Type and Date. No 429 status or Retry-After header
        /// ever comes back, unlike the Web API when it rate-limits a client.
        /// </summary>
        private static IResponse Respond(HttpStatusCode status, string body) => new Response(status,
            new Dictionary<string, string>
            {
                ["Content-Type"] = "application/json; charset=utf-8",
                ["Date"] = DateTimeOffset.UtcNow.ToString("r", CultureInfo.InvariantCulture),
            }, body);
    }
}
