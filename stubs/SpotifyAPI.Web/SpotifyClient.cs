/*
 * Stand-in for the client side of the SpotifyAPI.Web library: SpotifyClientConfig, OAuthClient
 * (client-credentials token) and SpotifyClient with its playlist, track, album and artist calls and
 * NextPage. Every call is an IRequest sent through the config's IHTTPClient, as the library does, so
 * a wrapping or injected client sees each one; a status of 400 or more becomes an APIException that
 * carries the response, and a body is read with Newtonsoft.Json (snake_case names).
 *
 * The default IHTTPClient (LocalSpotifyService in Http.cs) never dials out: it answers the requests
 * from JSON files in the folder named by the environment variable SPOTIFY_STANDIN_DATA, laid out as
 *   playlists/<id>.json  {"id","name","external_urls":{"spotify"},"track_ids":["<track id>", ...]}
 *   tracks/<id>.json     {"id","name","duration_ms","artists":[{"id","name"}],"album":{"id"},
 *                         "external_ids":{"isrc"},"external_urls":{"spotify"}}
 *   albums/<id>.json     {"id","name","label","release_date"}
 *   artists/<id>.json    {"id","name","genres":[...]}
 * (field names as in the Spotify Web API's JSON; ids are letters, digits, '-' and '_'). Playlist
 * items are served in pages of the requested limit (default and maximum 100) with an absolute
 * "next" link; a listed track id without a file gives an item with no track. A token is issued for
 * any non-empty client id and secret; empty ones, an unknown id or a missing token are refused
 * with the API's error statuses and bodies.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SpotifyAPI.Web.Http;

namespace SpotifyAPI.Web;

public sealed class SpotifyClientConfig
{
    internal static readonly Uri AccountsBase = new("https://accounts.spotify.com/");
    internal static readonly Uri ApiBase = new("https://api.spotify.com/v1/");

    private SpotifyClientConfig(IHTTPClient httpClient, string? token, string tokenType)
    {
        HTTPClient = httpClient;
        Token = token;
        TokenType = tokenType;
    }

    public IHTTPClient HTTPClient { get; }
    internal string? Token { get; }
    internal string TokenType { get; }

    public static SpotifyClientConfig CreateDefault() => new(new LocalSpotifyService(), null, "Bearer");

    public SpotifyClientConfig WithHTTPClient(IHTTPClient httpClient) => new(httpClient, Token, TokenType);

    public SpotifyClientConfig WithToken(string token, string tokenType = "Bearer") => new(HTTPClient, token, tokenType);

    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
        Converters = { new PlayableItemConverter() },
    };

    internal async Task<T> Send<T>(HttpMethod method, Uri baseAddress, Uri endpoint, IDictionary<string, string>? parameters,
        IDictionary<string, string> headers, object? body, CancellationToken cancel)
    {
        var request = new Request(baseAddress, endpoint, method, parameters, headers, body);
        var response = await HTTPClient.DoRequest(request, cancel);
        if ((int)response.StatusCode >= 400)
            throw new APIException(response);
        return JsonConvert.DeserializeObject<T>(response.Body as string ?? "", JsonSettings)
               ?? throw new JsonSerializationException("The response has no body");
    }

    /// <summary>Playlist items are tracks or episodes; the stand-in knows only tracks.</summary>
    private sealed class PlayableItemConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(IPlayableItem);

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var item = JObject.Load(reader);
            return (string?)item["type"] is null or "track" ? item.ToObject<FullTrack>(serializer) : null;
        }

        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) => throw new NotSupportedException();
    }
}

public sealed class OAuthClient
{
    private readonly SpotifyClientConfig _config;

    public OAuthClient(SpotifyClientConfig config) => _config = config;

    public Task<ClientCredentialsTokenResponse> RequestToken(ClientCredentialsRequest request, CancellationToken cancel = default)
    {
        var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{request.ClientId}:{request.ClientSecret}"));
        return _config.Send<ClientCredentialsTokenResponse>(HttpMethod.Post, SpotifyClientConfig.AccountsBase, new Uri("api/token", UriKind.Relative), null,
            new Dictionary<string, string> { ["Authorization"] = "Basic " + basic },
            new Dictionary<string, string> { ["grant_type"] = "client_credentials" }, cancel);
    }
}

public sealed class SpotifyClient
{
    private readonly SpotifyClientConfig _config;

    public SpotifyClient(SpotifyClientConfig config)
    {
        _config = config;
        Playlists = new PlaylistsClient(this);
        Tracks = new CatalogClient<FullTrack>(this, "tracks");
        Albums = new CatalogClient<FullAlbum>(this, "albums");
        Artists = new CatalogClient<FullArtist>(this, "artists");
    }

    public PlaylistsClient Playlists { get; }
    public CatalogClient<FullTrack> Tracks { get; }
    public CatalogClient<FullAlbum> Albums { get; }
    public CatalogClient<FullArtist> Artists { get; }

    /// <summary>Follows the page's absolute Next link.</summary>
    public Task<Paging<T>> NextPage<T>(Paging<T> paging) =>
        Get<Paging<T>>(new Uri(paging.Next ?? throw new ArgumentException("The page has no next page", nameof(paging)), UriKind.Absolute), null, default);

    internal Task<T> Get<T>(Uri endpoint, IDictionary<string, string>? parameters, CancellationToken cancel)
    {
        var headers = new Dictionary<string, string>();
        if (!string.IsNullOrEmpty(_config.Token))
            headers["Authorization"] = $"{_config.TokenType} {_config.Token}";
        return _config.Send<T>(HttpMethod.Get, SpotifyClientConfig.ApiBase, endpoint, parameters, headers, null, cancel);
    }

    internal static Uri Path(params string[] segments) =>
        new(string.Join('/', segments.Select(Uri.EscapeDataString)), UriKind.Relative);
}

public sealed class PlaylistsClient
{
    private readonly SpotifyClient _api;

    internal PlaylistsClient(SpotifyClient api) => _api = api;

    public Task<FullPlaylist> Get(string playlistId, CancellationToken cancel = default) =>
        _api.Get<FullPlaylist>(SpotifyClient.Path("playlists", playlistId), null, cancel);

    public Task<FullPlaylist> Get(string playlistId, PlaylistGetRequest request, CancellationToken cancel = default) =>
        _api.Get<FullPlaylist>(SpotifyClient.Path("playlists", playlistId), request.Parameters(), cancel);

    public Task<Paging<PlaylistTrack<IPlayableItem>>> GetPlaylistItems(string playlistId, CancellationToken cancel = default) =>
        _api.Get<Paging<PlaylistTrack<IPlayableItem>>>(SpotifyClient.Path("playlists", playlistId, "tracks"), null, cancel);

    public Task<Paging<PlaylistTrack<IPlayableItem>>> GetPlaylistItems(string playlistId, PlaylistGetItemsRequest request, CancellationToken cancel = default) =>
        _api.Get<Paging<PlaylistTrack<IPlayableItem>>>(SpotifyClient.Path("playlists", playlistId, "tracks"), request.Parameters(), cancel);
}

/// <summary>Reads one track, album or artist by id.</summary>
public sealed class CatalogClient<T>
{
    private readonly SpotifyClient _api;
    private readonly string _collection;

    internal CatalogClient(SpotifyClient api, string collection)
    {
        _api = api;
        _collection = collection;
    }

    public Task<T> Get(string id, CancellationToken cancel = default) =>
        _api.Get<T>(SpotifyClient.Path(_collection, id), null, cancel);
}
