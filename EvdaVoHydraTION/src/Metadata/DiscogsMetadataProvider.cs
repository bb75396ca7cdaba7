/*
 * Finds a track on Discogs by searching releases and checking each release's tracklist, then
 * returns that release's label, catalogue number, year, genres, styles, title and country.
 * FetchAsync runs a field search by artist and track first and a free-text search second. Within
 * each search, candidates whose title matches "artist - album hint" are fetched first. Every
 * request goes through GetAsync, which waits on one shared rate limiter, adds the token header and
 * turns 401 and 429 into domain errors. The first release with a matching track wins.
 */
using System.Net;
using System.Text.Json;
using EvdaVo.HydraTION;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Metadata;

/// <summary>
/// Discogs API (/database/search → /releases/{id} z tracklistą): label, catno, rok, gatunki, style.
/// Wszystkie zapytania przechodzą sekwencyjnie przez limiter.
/// </summary>
public sealed class DiscogsMetadataProvider : IMetadataProvider
{
    /// <summary>
    /// One 1100 ms limiter shared by all instances; every search and every release fetch waits on
    /// it.
    /// </summary>
    static readonly MetadataHttp.RateLimiter Limiter = new(TimeSpan.FromMilliseconds(1100));

    const string BaseUrl = "https://api.discogs.com";
    static readonly HttpClient _http = MetadataHttp.CreateClient();
    readonly string token;
    /// <summary>The API address requests go to; BaseUrl unless another is given.</summary>
    readonly string baseUrl;

    public DiscogsMetadataProvider(string token, string? baseAddress = null)
    {
        this.token = token;
        baseUrl = (baseAddress ?? BaseUrl).TrimEnd('/');
    }

    public string Name => "discogs";

    public async Task<MetadataFragment?> FetchAsync(MetadataQuery query, CancellationToken ct)
    {
        // dokładne pola track/artist, potem fallback na query
        string[] urls =
        [
            $"{baseUrl}/database/search?type=release&per_page=8&artist={Uri.EscapeDataString(query.Artist)}&track={Uri.EscapeDataString(query.Title)}",
            $"{baseUrl}/database/search?type=release&per_page=8&q=" + Uri.EscapeDataString(query.Artist + " " + StripVersion(query.Title)),
        ];
        // The free-text search runs only when the field search yields no release with a matching
        // track; a response without a results array skips straight to the next URL.
        foreach (var url in urls)
        {
            var search = await GetAsync(url, ct);
            if (!search.TryGetProperty("results", out var results)) continue;
            // OrderBy is stable, so candidates that match the album hint (key 0) move to the front
            // while the API order is kept within each group; without a hint the order is
            // unchanged.
            var candidates = results.EnumerateArray()
                .OrderBy(r => query.AlbumHint is not null && r.TryGetProperty("title", out var t)
                    && MetadataHttp.TitlesMatch(t.GetString() ?? "", query.Artist + " - " + query.AlbumHint) ? 0 : 1)
                .ToList();
            foreach (var result in candidates)
            {
                var id = result.GetProperty("id").GetInt64();
                // Each candidate costs another rate-limited request, so one search can trigger up
                // to 8 release fetches.
                var release = await GetAsync($"{baseUrl}/releases/{id}", ct);
                var matchedTrack = FindTrack(release, query);
                if (matchedTrack is null) continue;
                var labels = release.TryGetProperty("labels", out var lab) ? lab.EnumerateArray().ToList() : [];
                // Only the first label entry supplies both the label and the catalogue number.
                var label = labels.Count > 0 && labels[0].TryGetProperty("name", out var ln) ? ln.GetString() : null;
                var catno = labels.Count > 0 && labels[0].TryGetProperty("catno", out var c) ? c.GetString() : null;
                // A missing, non-numeric or zero year becomes null.
                var year = release.TryGetProperty("year", out var ye) && ye.ValueKind == JsonValueKind.Number && ye.GetInt32() > 0 ? (int?)ye.GetInt32() : null;
                var genres = Strings(release, "genres");
                var styles = Strings(release, "styles");
                // A catalogue number of "none", in any letter case, is dropped, and the release
                // country is placed in Comment.
                return new MetadataFragment(
                    Genres: genres,
                    Styles: styles,
                    Bpm: null, Key: null,
                    Label: label,
                    CatalogNumber: string.Equals(catno, "none", StringComparison.OrdinalIgnoreCase) ? null : catno,
                    Year: year,
                    Album: release.TryGetProperty("title", out var ti) ? ti.GetString() : null,
                    Country: release.TryGetProperty("country", out var co) ? co.GetString() : null,
                    Isrc: null,
                    Match: $"release {id}, {matchedTrack}",
                    Url: release.TryGetProperty("uri", out var ul) ? ul.GetString() : $"https://www.discogs.com/release/{id}");
            }
        }
        return null;
    }

    /// <summary>Tracklista: match po tytule ORAZ długości (±6 s) — wybiera właściwy remiks.</summary>
    static string? FindTrack(JsonElement release, MetadataQuery query)
    {
        if (!release.TryGetProperty("tracklist", out var tracks)) return null;
        foreach (var t in tracks.EnumerateArray())
        {
            var title = t.TryGetProperty("title", out var tt) ? tt.GetString() ?? "" : "";
            // Returns the first entry whose title matches the full or version-stripped query title
            // and whose duration is within 6 seconds; the returned string describes the match for
            // the hint and is not a bare title.
            if (!MetadataHttp.TitlesMatch(title, query.Title) && !MetadataHttp.TitlesMatch(title, StripVersion(query.Title))) continue;
            var dur = t.TryGetProperty("duration", out var du) ? du.GetString() : null;
            // An unparseable duration gives null and DurationMatches decides on it; when such an
            // entry passes, the hint notes that the length was missing.
            var seconds = ParseDuration(dur);
            if (MetadataHttp.DurationMatches(query.Duration, seconds, 6))
                return $"utwór \"{title}\"{(seconds is null ? " (bez długości)" : " " + dur)}";
        }
        return null;
    }

    static int? ParseDuration(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var parts = text.Split(':');
        // Only the m:ss form parses, so "4:05" gives 245, while "1:02:03" or an empty minutes part
        // gives null.
        return parts.Length == 2 && int.TryParse(parts[0], out var m) && int.TryParse(parts[1], out var s) ? m * 60 + s : null;
    }

    static string StripVersion(string title)
    {
        var i = title.IndexOf(" - ", StringComparison.Ordinal);
        return i > 0 ? title[..i] : title;
    }

    /// <summary>
    /// Returns null for a missing or empty array; null and empty strings are then filtered out, so
    /// the returned list can still be empty.
    /// </summary>
    static List<string>? Strings(JsonElement el, string prop) =>
        el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Array && v.GetArrayLength() > 0
            ? v.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList()
            : null;

    async Task<JsonElement> GetAsync(string url, CancellationToken ct)
    {
        await Limiter.WaitAsync(ct);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.TryAddWithoutValidation("Authorization", "Discogs token=" + token);
        using var response = await _http.SendAsync(request, ct);
        // A 401 or 429 becomes a domain error with its own message before EnsureSuccessStatusCode
        // runs; any other failure status throws from EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw DomainError.Of<InvalidOperationException>(m => new InvalidOperationException(m), "msg.err.discogs_token_rejected_401");
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
            throw DomainError.Of<InvalidOperationException>(m => new InvalidOperationException(m), "msg.err.discogs_rate_limited");
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // Clone copies the root out of the document, which is disposed when the method returns.
        return doc.RootElement.Clone();
    }
}
