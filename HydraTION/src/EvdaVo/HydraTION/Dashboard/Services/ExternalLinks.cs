/*
 * Maps a link id, and for some ids a checked parameter, to the only URLs the app will open, and
 * tests whether a request came from the app's own local page. Fixed ids take no parameter.
 * Parameterized ids need a parameter that matches a strict pattern before it goes into a template.
 * HostForLog reduces a URL to what may be written to the log.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;

namespace EvdaVo.HydraTION.Dashboard.Services;

public static class ExternalLinks
{
    public const string StoreUrl = "https://store.example";
    public const string SupportSubject = "HydraTION";

    private static readonly IReadOnlyDictionary<string, string> Fixed = new Dictionary<string, string>(System.StringComparer.Ordinal)
    {
        ["licencja-odnowienie"]  = StoreUrl,
        ["strona-kontaktowa"]    = StoreUrl,
        ["spotify-developer"]    = "https://developer.spotify.com/dashboard",
        ["discogs"]              = "https://www.discogs.com/settings/developers",
        ["cosine"]               = "https://cosine.club/account/api",
        ["support-mail"]         = $"mailto:admin@store.example?subject={SupportSubject}"
    };

    /// <summary>
    /// \A and \z anchor the whole input, so unlike $ they do not let a trailing newline through,
    /// and only the exact count of allowed characters reaches a template.
    /// </summary>
    private static readonly Regex SpotifyId = new(@"\A[A-Za-z0-9]{22}\z", RegexOptions.CultureInvariant);
    private static readonly Regex YouTubeId = new(@"\A[A-Za-z0-9_-]{11}\z", RegexOptions.CultureInvariant);

    private static readonly IReadOnlyDictionary<string, (Regex Pattern, string Template)> WithParameter =
        new Dictionary<string, (Regex, string)>(System.StringComparer.Ordinal)
        {
            ["spotify-track"]    = (SpotifyId, "https://open.spotify.com/track/{0}"),
            ["spotify-playlist"] = (SpotifyId, "https://open.spotify.com/playlist/{0}"),
            ["youtube"]          = (YouTubeId, "https://www.youtube.com/watch?v={0}")
        };

    public static readonly IReadOnlySet<string> AllowedHosts = new HashSet<string>(System.StringComparer.Ordinal)
    {
        "store.example", "developer.spotify.com", "www.discogs.com", "cosine.club", "open.spotify.com", "www.youtube.com"
    };

    public static IEnumerable<string> Ids => [.. Fixed.Keys, .. WithParameter.Keys];

    public static string Resolve(string id, string parameter)
    {
        if (id == null)
        {
            return null;
        }

        if (Fixed.TryGetValue(id, out var url))
        {
            // A fixed id given any parameter, even an empty one, yields null instead of ignoring
            // it.
            return parameter == null ? url : null;
        }

        return WithParameter.TryGetValue(id, out var entry) && parameter != null && entry.Pattern.IsMatch(parameter)
            ? string.Format(CultureInfo.InvariantCulture, entry.Template, parameter)
            : null;
    }

    /// <summary>
    /// Mail links log only their scheme, so the address never reaches the log, and input that does
    /// not parse logs "?".
    /// </summary>
    public static string HostForLog(string url)
        => System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri)
            ? (uri.Scheme == "mailto" ? "mailto" : uri.IdnHost)
            : "?";

    public static bool IsSameOriginLocal(HttpRequest request)
    {
        var host = request.Host;
        if (!host.HasValue || host.Host is not ("127.0.0.1" or "localhost" or "[::1]"))
        {
            return false;
        }

        var origin = request.Headers.Origin;
        if (origin.Count != 1 || !string.Equals(origin[0], "http://" + host.Value, System.StringComparison.Ordinal))
        {
            return false;
        }

        var fetchSite = request.Headers["Sec-Fetch-Site"];
        // A missing Sec-Fetch-Site passes; otherwise the header must be the single value
        // same-origin.
        return fetchSite.Count == 0 || fetchSite.Count == 1 && fetchSite[0] == "same-origin";
    }
}
