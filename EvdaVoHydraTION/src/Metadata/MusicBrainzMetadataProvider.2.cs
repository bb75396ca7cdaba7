/*
 * Looks up a track on the MusicBrainz web service and returns genres, album, label, catalog
 * number, year and country taken from one chosen release. It finds a recording by ISRC when the
 * query has one, and otherwise by a title-and-artist search. It then fetches the recording with
 * its releases and genres, picks a release, and fetches that release's labels. Every request goes
 * through GetAsync, which waits on a shared rate limiter and retries while the service is busy.
 */
using System.Net;
using System.Text.Json;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Metadata;

/// <summary>
/// MusicBrainz: dokładny wszerz (wydanie/wytwórnia/rok), ale wolny (1 req/s).
/// </summary>
public sealed class MusicBrainzMetadataProvider : IMetadataProvider
{
    /// <summary>
    /// Static, so every instance shares one 1100 ms spacing between requests.
    /// </summary>
    private static readonly MetadataHttp.RateLimiter Limiter = new(TimeSpan.FromMilliseconds(1100));
    private static readonly HttpClient _http = MetadataHttp.CreateClient();
    private const string BaseUrl = "https://musicbrainz.org/ws/2";

    public string Name => "musicbrainz";

    public async Task<MetadataFragment?> FetchAsync(MetadataQuery query, CancellationToken ct)
    {
        JsonElement? recording = null;
        string? match = null;

        if (!string.IsNullOrEmpty(query.Isrc))
        {
            var isrc = await GetAsync($"{BaseUrl}/isrc/{Uri.EscapeDataString(query.Isrc)}?fmt=json", ct);
            if (isrc is { } i && i.TryGetProperty("recordings", out var recs) && recs.GetArrayLength() > 0)
            {
                // Only the first recording listed for the ISRC is used. If its detail request
                // returns 404, recording stays null and the search below runs.
                var first = recs[0];
                var recId = first.GetProperty("id").GetString()!;
                recording = await GetAsync($"{BaseUrl}/recording/{recId}?inc=releases+genres+tags&fmt=json", ct);
                match = "ISRC " + query.Isrc;
            }
        }

        if (recording is null)
        {
            // Escape keeps quotes inside the title or artist from closing the quoted search
            // phrases.
            var q = $"recording:\"{Escape(query.Title)}\" AND artist:\"{Escape(query.Artist)}\"";
            var search = await GetAsync($"{BaseUrl}/recording?query={Uri.EscapeDataString(q)}&limit=5&fmt=json", ct);
            if (search is null || !search.Value.TryGetProperty("recordings", out var recs)) return null;

            foreach (var r in recs.EnumerateArray())
            {
                var score = r.TryGetProperty("score", out var sc) ? sc.GetInt32() : 0;
                // Length arrives in milliseconds and is truncated to whole seconds, so 215900
                // becomes 215. It is then compared with the query duration using a tolerance
                // argument of 4.
                int? lengthSec = r.TryGetProperty("length", out var len) && len.ValueKind == JsonValueKind.Number
                    ? (int)(len.GetInt64() / 1000) : null;
                var title = r.GetProperty("title").GetString() ?? "";
                // The first of up to five hits that passes all three checks is taken. If none
                // passes, no fragment is returned.
                if (score >= 85 && MetadataHttp.TitlesMatch(title, query.Title)
                    && MetadataHttp.DurationMatches(query.Duration, lengthSec, 4))
                {
                    var recId = r.GetProperty("id").GetString()!;
                    recording = await GetAsync($"{BaseUrl}/recording/{recId}?inc=releases+genres+tags&fmt=json", ct);
                    match = $"search score {score}" + (lengthSec is null ? "" : $", długość {lengthSec}s");
                    break;
                }
            }

            if (recording is null) return null;
        }

        var rec0 = recording.Value;
        var genres = Names(rec0, "genres");
        // Genres are sorted by vote count, and free-form tags are used only when the recording has
        // no genres.
        if (genres.Count == 0) genres = Names(rec0, "tags");

        JsonElement? release = null;
        if (rec0.TryGetProperty("releases", out var rels))
        {
            // Spośród wydań nagrania wybierz najpierw zgodne z albumem, potem oficjalne,
            // potem najwcześniejsze.
            string fallbackDate = "9999";     // wszystko bez daty na sam koniec
            // The chained sorts rank releases: an album-hint match beats Official status, which
            // beats an earlier date. Dates compare as strings, so "1998-03" comes before "2001",
            // and undated releases sort last via "9999". The cast to JsonElement? makes an empty
            // list yield null rather than a default element.
            release = rels.EnumerateArray()
                .OrderBy(r => query.AlbumHint is not null && r.TryGetProperty("title", out var t)
                              && MetadataHttp.TitlesMatch(t.GetString() ?? "", query.AlbumHint) ? 0 : 1)
                .ThenBy(r => r.TryGetProperty("status", out var st) && st.GetString() == "Official" ? 0 : 1)
                .ThenBy(r => r.TryGetProperty("date", out var d) ? d.GetString() ?? fallbackDate : fallbackDate)
                .Cast<JsonElement?>().FirstOrDefault();
        }

        string? label = null, catno = null, country = null, album = null;
        int? year = null;
        if (release is { } rel)
        {
            album = rel.TryGetProperty("title", out var t) ? t.GetString() : null;
            country = rel.TryGetProperty("country", out var cc) ? cc.GetString() : null;
            var date = rel.TryGetProperty("date", out var dd) ? dd.GetString() : null;
            // "1998-03-12" gives 1998; shorter or non-numeric dates leave year null.
            if (date?.Length >= 4 && int.TryParse(date[..4], out var y)) year = y;

            var relid = rel.GetProperty("id").GetString()!;
            var relDetail = await GetAsync($"{BaseUrl}/release/{relid}?inc=labels&fmt=json", ct);
            if (relDetail is { } rd && rd.TryGetProperty("label-info", out var lis) && lis.GetArrayLength() > 0)
            {
                // Only the first label entry is read. A label that is not an object leaves label
                // null.
                var li = lis[0];
                label = li.TryGetProperty("label", out var lab) && lab.ValueKind == JsonValueKind.Object
                    ? lab.TryGetProperty("name", out var ln) ? ln.GetString() : null
                    : null;
                catno = li.TryGetProperty("catalog-number", out var cn) ? cn.GetString() : null;
            }
        }

        return new MetadataFragment(
            Genres: genres.Count > 0 ? genres : null,
            Styles: null,
            Bpm: null,
            Key: null,
            Label: label,
            CatalogNumber: catno,
            Year: year,
            Album: album,
            Country: country,
            Isrc: query.Isrc,
            SourceMatch: match,
            SourceUrl: $"https://musicbrainz.org/recording/{rec0.GetProperty("id").GetString()}");
    }

    /// <summary>
    /// Returns at most five non-empty names, highest count first; entries without a count rank as
    /// zero.
    /// </summary>
    private static List<string> Names(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var arr) || arr.ValueKind != JsonValueKind.Array) return [];
        return arr.EnumerateArray()
            .OrderByDescending(g => g.TryGetProperty("count", out var c) ? c.GetInt32() : 0)
            .Select(g => g.GetProperty("name").GetString() ?? "")
            .Where(n => n.Length > 0)
            .Take(5)
            .ToList();
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes are
    /// not doubled again.
    /// </summary>
    private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>
    /// Returns null on 404. A 503 or 429 is retried after 3, 6, 9, 12 and 15 seconds. The sixth
    /// such reply, like any other failure status, throws. Each attempt waits on the limiter again.
    /// </summary>
    private async Task<JsonElement?> GetAsync(string url, CancellationToken ct)
    {
        for (int attempt = 1; ; attempt++)
        {
            await Limiter.WaitAsync(ct);
            using var resp = await _http.GetAsync(url, ct);
            if (resp.StatusCode == HttpStatusCode.NotFound) return null;
            if ((resp.StatusCode == HttpStatusCode.ServiceUnavailable ||
                 resp.StatusCode == HttpStatusCode.TooManyRequests) && attempt < 6)
            {
                await Task.Delay(TimeSpan.FromSeconds(3 * attempt), ct);
                continue;
            }
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"MusicBrainz odpowiedział {(int)resp.StatusCode} dla {url}");
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            // Clone detaches the element from the document, which is disposed when the method
            // returns.
            return doc.RootElement.Clone();
        }
    }
}
