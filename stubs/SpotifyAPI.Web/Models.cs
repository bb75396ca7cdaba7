/*
 * Stand-in for the request and response models of the SpotifyAPI.Web library that the callers
 * use: the client-credentials request and token, the playlist and playlist-items requests, the
 * playlist, page, playlist item, track, album and artist objects, and APIException. Only the
 * fields the callers read are modelled; JSON names are the snake_case forms of the property names.
 */
using Newtonsoft.Json.Linq;
using SpotifyAPI.Web.Http;

namespace SpotifyAPI.Web;

public sealed class ClientCredentialsRequest
{
    public ClientCredentialsRequest(string clientId, string clientSecret)
    {
        ClientId = clientId;
        ClientSecret = clientSecret;
    }

    public string ClientId { get; }
    public string ClientSecret { get; }
}

public sealed class ClientCredentialsTokenResponse
{
    public string AccessToken { get; set; } = "";
    public string TokenType { get; set; } = "";
    /// <summary>Seconds.</summary>
    public int ExpiresIn { get; set; }
}

public sealed class PlaylistGetRequest
{
    public PlaylistGetRequest(AdditionalTypes types) => Types = types;

    [Flags]
    public enum AdditionalTypes
    {
        Track = 1,
        Episode = 2,
        All = Track | Episode,
    }

    private AdditionalTypes Types { get; }

    /// <summary>Top-level fields to return; empty returns all.</summary>
    public List<string> Fields { get; } = [];

    internal Dictionary<string, string> Parameters()
    {
        var parameters = new Dictionary<string, string> { ["additional_types"] = Names(Types) };
        if (Fields.Count > 0) parameters["fields"] = string.Join(',', Fields);
        return parameters;
    }

    internal static string Names(Enum types) => Convert.ToInt32(types) switch { 1 => "track", 2 => "episode", _ => "track,episode" };
}

public sealed class PlaylistGetItemsRequest
{
    public PlaylistGetItemsRequest(AdditionalTypes types) => Types = types;

    [Flags]
    public enum AdditionalTypes
    {
        Track = 1,
        Episode = 2,
        All = Track | Episode,
    }

    private AdditionalTypes Types { get; }

    public int? Limit { get; set; }

    internal Dictionary<string, string> Parameters()
    {
        var parameters = new Dictionary<string, string> { ["additional_types"] = PlaylistGetRequest.Names(Types) };
        if (Limit is { } limit) parameters["limit"] = limit.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return parameters;
    }
}

public sealed class FullPlaylist
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public Dictionary<string, string>? ExternalUrls { get; set; }
}

public sealed class Paging<T>
{
    public List<T>? Items { get; set; }
    /// <summary>Absolute link to the next page; null on the last one.</summary>
    public string? Next { get; set; }
}

public sealed class PlaylistTrack<T>
{
    public T Track { get; set; } = default!;
}

/// <summary>Something a playlist item can hold (a track or an episode).</summary>
public interface IPlayableItem
{
}

public sealed class FullTrack : IPlayableItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int DurationMs { get; set; }
    public List<SimpleArtist> Artists { get; set; } = [];
    public SimpleAlbum Album { get; set; } = new();
    public Dictionary<string, string>? ExternalIds { get; set; }
    public Dictionary<string, string>? ExternalUrls { get; set; }
}

public sealed class SimpleArtist
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class SimpleAlbum
{
    public string Id { get; set; } = "";
}

public sealed class FullAlbum
{
    public string Name { get; set; } = "";
    public string? Label { get; set; }
    /// <summary>"YYYY", "YYYY-MM" or "YYYY-MM-DD".</summary>
    public string? ReleaseDate { get; set; }
}

public sealed class FullArtist
{
    public List<string>? Genres { get; set; }
}

/// <summary>An error status from the API; the response (status, headers, JSON body) is kept.</summary>
public class APIException : Exception
{
    public APIException(IResponse response) : base(MessageOf(response)) => Response = response;

    public IResponse? Response { get; }

    /// <summary>The body's error message: {"error":{"message"}} or {"error","error_description"}.</summary>
    private static string MessageOf(IResponse response)
    {
        try
        {
            var body = JObject.Parse(response.Body as string ?? "");
            var error = body["error"];
            var message = error is JObject detail ? (string?)detail["message"] : (string?)body["error_description"] ?? (string?)error;
            if (!string.IsNullOrWhiteSpace(message)) return message;
        }
        catch (Newtonsoft.Json.JsonException)
        {
        }
        return $"Spotify API error {(int)response.StatusCode}";
    }
}
