/*
 * Looks up a track on Discogs to get label, catalog number, release year, genres and styles.
 * FetchAsync runs up to two searches: a structured artist+track search, then a loose q= search
 * built from the version-stripped title. Within each search, releases whose title matches "Artist
 * - AlbumHint" are tried first. Each candidate's full release is fetched until FindTrack finds a
 * tracklist entry whose title and length agree with the query. Every request goes through
 * GetAsync, which waits on the shared static limiter and sends the token when one is set. The
 * result is null when neither search yields such a release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Metadata;

/// <summary>
/// Discogs — najlepsze źródło labela i numeru kat., które Spotify nie daje nigdy. Wyszukiwanie po
/// artist+track, potem /releases/{id} z listą utworów (z długościami). Anonimowo 25 zapytań/min,
/// za darmo z tokenem (Ustawienia) — 60/min. Źródło zawsze potwierdza tytuł i (gdy jest) długość.
/// </summary>
public sealed class DiscogsMetadataProvider : IMetadataProvider
{
    public string Name => "discogs";

    private const string BaseUrl = "https://api.discogs.com";

    private static readonly HttpClient _http = MetadataHttp.CreateClient();
    /// <summary>
    /// The limiter is static, so all instances share the 1.1 s spacing, which is about 54 requests
    /// per minute and stays under the 60/min token limit.
    /// </summary>
    private static readonly MetadataHttp.RateLimiter Limiter = new(TimeSpan.FromMilliseconds(1100));

    /// <summary>
    /// When the token is null or whitespace, no Authorization header is sent and requests go out
    /// anonymously.
    /// </summary>
    private readonly string? _token;

    public DiscogsMetadataProvider(string? token)
    {
        _token = token;
    }

    public async Task<MetadataFragment?> FetchAsync(MetadataQuery query, CancellationToken ct)
    {
        // 1) strukturalne zapytanie po artist+track; 2) fallback luźnym q=, gdy nic pasującego.
        string url1 = $"{BaseUrl}/database/search?type=release&per_page=8" +
            $"&artist={Uri.EscapeDataString(query.Artist)}&track={Uri.EscapeDataString(query.Title)}";
        // StripVersion keeps only the text before the first " - ", so "Title - Extended Mix" is
        // searched as "Title".
        string url2 = $"{BaseUrl}/database/search?type=release&per_page=8" +
            $"&q={Uri.EscapeDataString(query.Artist + " " + StripVersion(query.Title))}";

        // The return inside the loop ends it, so the q= search runs only when the structured
        // search gives no release with a matching track.
        foreach (string url in new[] { url1, url2 })
        {
            JsonElement doc = await GetAsync(url, ct);
            // A response without "results" moves straight on to the next search.
            if (!doc.TryGetProperty("results", out var results)) continue;

            // najpierw wydania, których tytuł pasuje do albumu z pliku (ranking, nie odrzucenie)
            var ordered = results.EnumerateArray()
                .OrderBy(r => query.AlbumHint != null && r.TryGetProperty("title", out var t0) &&
                              MetadataHttp.TitlesMatch(t0.GetString() ?? "", query.Artist + " - " + query.AlbumHint) ? 0 : 1)
                .ToList();

            // Each candidate costs another rate-limited request, so one search can cost up to 1 +
            // 8 = 9 requests and both together up to 18.
            foreach (var r in ordered)
            {
                long id = r.GetProperty("id").GetInt64();
                JsonElement release = await GetAsync($"{BaseUrl}/releases/{id}", ct);

                string? matchedTrack = FindTrack(release, query);
                if (matchedTrack is null) continue; // pusta składanka lub bez pasującego utworu

                // Only the first label entry supplies the label name and catalog number.
                var labels = release.TryGetProperty("labels", out var l) ? l.EnumerateArray().ToList() : new List<JsonElement>();
                string? label = labels.Count > 0 && labels[0].TryGetProperty("name", out var n) ? n.GetString() : null;
                string? cat = labels.Count > 0 && labels[0].TryGetProperty("catno", out var c) ? c.GetString() : null;
                // A missing, non-numeric or zero year becomes null.
                int? year = release.TryGetProperty("year", out var y) && y.ValueKind == JsonValueKind.Number && y.GetInt32() > 0
                    ? y.GetInt32() : null;

                var broad = Strings(release, "genres");
                var style = Strings(release, "styles");

                // A catalog number of "none", in any letter case, is treated as no catalog number.
                string? catno = string.Equals(cat, "none", StringComparison.OrdinalIgnoreCase) ? null : cat;
                // Tag records the release id and the matched track. SourceUrl falls back to a
                // release page URL built from the id when the release has no "uri".
                return new MetadataFragment(
                    Genres: broad,
                    Styles: style,
                    AudioBpm: null,
                    AudioKey: null,
                    Label: label,
                    CatalogNumber: catno,
                    ReleaseYear: year,
                    Album: release.TryGetProperty("title", out var rt) ? rt.GetString() : null,
                    Country: release.TryGetProperty("country", out var co) ? co.GetString() : null,
                    Tag: $"release {id}, {matchedTrack}",
                    SourceUrl: release.TryGetProperty("uri", out var uri) ? uri.GetString() : $"https://www.discogs.com/release/{id}",
                    RepresentativeBpm: null);
            }
        }
        return null;
    }

    /// <summary>
    /// Returns a description of the first tracklist entry whose title matches the full query title
    /// or its stripped form and whose length is within 4 s of the file. With a 289 s file, "4:49"
    /// (289 s) matches, while "5:10" (310 s, 21 s off) is skipped. Returns null when there is no
    /// tracklist or no entry passes.
    /// </summary>
    private static string? FindTrack(JsonElement release, MetadataQuery query)
    {
        if (!release.TryGetProperty("tracklist", out var tracks)) return null;

        foreach (var tr in tracks.EnumerateArray())
        {
            string name = tr.TryGetProperty("title", out var tt) ? tt.GetString() ?? "" : "";
            if (!MetadataHttp.TitlesMatch(name, query.Title) &&
                !MetadataHttp.TitlesMatch(name, StripVersion(query.Title))) continue;

            string? duration = tr.TryGetProperty("duration", out var d) ? d.GetString() : null;
            int? seconds = ParseDuration(duration);
            if (!MetadataHttp.DurationMatches(query.Duration, seconds)) continue; // zła wersja utworu

            // Entries with no parseable length still pass, because DurationMatches accepts a null
            // length; the text then says the length is missing.
            return $"utwór \"{name}\"" + (seconds is null ? " (bez długości)" : $" {duration}");
        }
        return null;
    }

    /// <summary>"4:49" → 289 s.</summary>
    private static int? ParseDuration(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var parts = text.Split(':');
        // Only the m:ss form is parsed. "1:02:03" splits into three parts and gives null, so such
        // a track is accepted without a length check.
        if (parts.Length != 2 || !int.TryParse(parts[0], out int m) || !int.TryParse(parts[1], out int s)) return null;
        return m * 60 + s;
    }

    /// <summary>"DJ Jazzy Jeff &amp; The Fresh Prince - Brand New Funk" → "DJ Jazzy Jeff &amp; The Fresh Prince".</summary>
    private static string StripVersion(string title)
    {
        int dash = title.IndexOf(" - ", StringComparison.Ordinal);
        // The check dash > 0 keeps a title that starts with " - " whole.
        return dash > 0 ? title[..dash] : title;
    }

    private static List<string>? Strings(JsonElement el, string prop)
    {
        // Returns null rather than an empty list when the property is missing, is not an array, or
        // is empty. Blank entries are then dropped, so the result can still be an empty list.
        if (!el.TryGetProperty(prop, out var arr) || arr.ValueKind != JsonValueKind.Array || arr.GetArrayLength() <= 0) return null;
        return arr.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList();
    }

    private async Task<JsonElement> GetAsync(string url, CancellationToken ct)
    {
        // The wait happens before every request, including each per-release lookup.
        await Limiter.WaitAsync(ct);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (!string.IsNullOrWhiteSpace(_token))
            request.Headers.TryAddWithoutValidation("Authorization", $"Discogs token={_token}");

        using var response = await _http.SendAsync(request, ct);
        // Responses 401 and 429 become InvalidOperationException with a user-facing message. Any
        // other failure status throws HttpRequestException from EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new InvalidOperationException("Discogs odrzucił token (401). Sprawdź token w Ustawieniach.");
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
            throw new InvalidOperationException("Discogs: przekroczony limit zapytań (429). Spróbuj za chwilę.");
        response.EnsureSuccessStatusCode();

        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // The element is cloned because the document is disposed when the method returns; the
        // clone stays valid after that.
        return doc.RootElement.Clone();
    }
}
