/*
 * Looks up a recording in MusicBrainz first by ISRC, then by a title-and-artist search whose
 * candidate must score at least 85, match the title and lie within 4 seconds of the query
 * duration. From that recording it takes up to five genres, falling back to tags, then picks one
 * release and fetches its labels for the label and catalogue number. Every request goes through
 * GetAsync, which uses a static limiter and HttpClient shared by all instances, retries on 503 and
 * 429, and returns null on 404. The method returns null when no recording is matched.
 */
using System.Net;
using System.Text.Json;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Metadata;

// ============================================================================
// MUSICBRAINZ PROVIDER — uzupełnia rok pressu, wytwórnię/numer katalogowy,
// album, kraj wydania i gatunki.
// ISRC traktujemy jako główny klucz dopasowania — Spotify często go podaje.
// Limit MusicBrainza: ≤ 1 zapytanie na sekundę.
// ============================================================================
public sealed class MusicBrainzMetadataProvider : IMetadataProvider
{
    private const string BaseUrl = "https://musicbrainz.org/ws/2";
    /// <summary>
    /// Spacing of 1100 ms leaves a margin over the one-request-per-second limit, and being static
    /// it throttles every instance together.
    /// </summary>
    private static readonly MetadataHttp.RateLimiter Limiter = new(TimeSpan.FromMilliseconds(1100));

    private static readonly HttpClient _http = MetadataHttp.CreateClient();

    /// <summary>The ws/2 address requests go to; BaseUrl unless another is given.</summary>
    private readonly string _baseUrl;

    public MusicBrainzMetadataProvider(string? baseAddress = null)
        => _baseUrl = (baseAddress ?? BaseUrl).TrimEnd('/');

    public string Name => "musicbrainz";

    public async Task<MetadataFragment?> FetchAsync(MetadataQuery query, CancellationToken ct)
    {
        JsonElement? recording = null;
        string? match = null;

        // 1) Jednoznaczne dopasowanie przez ISRC.
        if (!string.IsNullOrEmpty(query.Isrc))
        {
            var byIsrc = await GetAsync($"{_baseUrl}/isrc/{Uri.EscapeDataString(query.Isrc!)}?fmt=json", ct);
            // Only the first recording for the ISRC is used; a 404 or an empty list falls through
            // to the search below.
            if (byIsrc is { } el && el.TryGetProperty("recordings", out var recs) && recs.GetArrayLength() > 0)
            {
                var id = recs[0].GetProperty("id").GetString()!;
                // The recording is requested again with releases, genres and tags included,
                // because step 3 reads those fields.
                recording = await GetAsync($"{_baseUrl}/recording/{id}?inc=releases+genres+tags&fmt=json", ct);
                match = $"ISRC {query.Isrc}";
            }
        }

        // 2) Fallback: wyszukiwanie tytuł + artysta, weryfikacja długości.
        if (recording is null)
        {
            // Escape stops a quote or backslash in a title from ending the quoted phrase early;
            // the whole query is URL-escaped afterwards.
            var q = $"recording:\"{Escape(query.Title)}\" AND artist:\"{Escape(query.Artist)}\"";
            var search = await GetAsync($"{_baseUrl}/recording?query={Uri.EscapeDataString(q)}&limit=5&fmt=json", ct);
            if (search is not { } se || !se.TryGetProperty("recordings", out var list)) return null;

            foreach (var cand in list.EnumerateArray())
            {
                // A candidate without a score counts as 0, so it can never pass the 85 threshold.
                var score = cand.TryGetProperty("score", out var s) ? s.GetInt32() : 0;
                // Length comes in milliseconds and is truncated to whole seconds, so 215900
                // becomes 215; a missing length is passed on as null.
                int? lengthSec = cand.TryGetProperty("length", out var len) && len.ValueKind == JsonValueKind.Number
                    ? (int)(len.GetInt64() / 1000)
                    : null;

                var title = cand.GetProperty("title").GetString() ?? "";
                // Candidates are tried in the order returned, and the first one passing all three
                // checks wins.
                if (score >= 85
                    && MetadataHttp.TitlesMatch(title, query.Title)
                    && MetadataHttp.DurationMatches(query.Duration, lengthSec, toleranceSeconds: 4))
                {
                    var id = cand.GetProperty("id").GetString()!;
                    recording = await GetAsync($"{_baseUrl}/recording/{id}?inc=releases+genres+tags&fmt=json", ct);
                    match = $"search score {score}" + (lengthSec is null ? "" : $", długość {lengthSec}s");
                    break;
                }
            }
            if (recording is null) return null;
        }

        // 3) Z recording: gatunki + wydanie (rok pressu).
        var rec0 = recording.Value;
        var genres = Names(rec0, "genres");
        if (genres.Count == 0) genres = Names(rec0, "tags");

        JsonElement? chosen = null;
        if (rec0.TryGetProperty("releases", out var recReleases))
        {
            // Ordering example: releases matching AlbumHint come first, then Official ones, then
            // by date string, with a missing date sorting as "9999". With no hint, two official
            // releases dated "2003-02-10" and "1999" give "1999".
            chosen = recReleases.EnumerateArray()
                .OrderBy(r => (query.AlbumHint is null || !r.TryGetProperty("title", out var t)
                               || !MetadataHttp.TitlesMatch(t.GetString() ?? "", query.AlbumHint)) ? 1 : 0)
                .ThenBy(r => (r.TryGetProperty("status", out var st) && st.GetString() == "Official") ? 0 : 1)
                .ThenBy(r => r.TryGetProperty("date", out var dt) ? dt.GetString() ?? "9999" : "9999")
                .Cast<JsonElement?>()
                .FirstOrDefault();
        }

        string? label = null, catno = null, country = null, album = null;
        int? year = null;
        if (chosen is { } r)
        {
            album = r.TryGetProperty("title", out var rt) ? rt.GetString() : null;
            country = r.TryGetProperty("country", out var rc) ? rc.GetString() : null;
            var date = r.TryGetProperty("date", out var rd) ? rd.GetString() : null;
            // Only the first four characters are parsed, so "1987-06" gives 1987, while a shorter
            // or non-numeric date leaves the year null.
            year = date is { Length: >= 4 } && int.TryParse(date[..4], out var y) ? y : null;

            // Etykietę trzeba dociągnąć osobno — endpoint release ma na nią
            // własny include, który na stronie nagrania (recording) nie występuje.
            var relId = r.GetProperty("id").GetString()!;
            // This extra request takes another limiter slot, so a full match costs at least three
            // throttled calls.
            var rel = await GetAsync($"{_baseUrl}/release/{relId}?inc=labels&fmt=json", ct);
            if (rel is { } li && li.TryGetProperty("label-info", out var linfo) && linfo.GetArrayLength() > 0)
            {
                // Only the first label-info entry is read; label stays null when its label object
                // is absent.
                var info = linfo[0];
                label = info.TryGetProperty("label", out var lo) && lo.ValueKind == JsonValueKind.Object
                        && lo.TryGetProperty("name", out var ln) ? ln.GetString() : null;
                catno = info.TryGetProperty("catalog-number", out var cn) ? cn.GetString() : null;
            }
        }

        // Isrc echoes the query value rather than one read from MusicBrainz, and an empty genre
        // list becomes null.
        return new MetadataFragment(
            Genres: genres.Count > 0 ? genres : null,
            Label: label, CatalogNumber: catno, Year: year,
            Album: album, Country: country,
            Isrc: query.Isrc, Match: match,
            Url: $"https://musicbrainz.org/recording/{rec0.GetProperty("id").GetString()}");
    }

    /// <summary>
    /// Sorts by vote count descending, with a missing count as 0, drops empty names and keeps five;
    /// counts 3, 9 and 1 give the 9 first.
    /// </summary>
    private static List<string> Names(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var arr) || arr.ValueKind != JsonValueKind.Array) return [];
        return arr.EnumerateArray()
            .OrderByDescending(g => g.TryGetProperty("count", out var c) ? c.GetInt32() : 0)
            .Select(g => g.GetProperty("name").GetString() ?? "")
            .Where(n => n.Length > 0).Take(5).ToList();
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes are
    /// not doubled again: a"b becomes a\"b.
    /// </summary>
    private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>
    /// Pobiera dokument JSON z MusicBrainza z throttlingiem i ponawianiem
    /// przy chwilowych blokadach (503/429). Zwraca <c>null</c> gdy zasób
    /// nie istnieje (404).
    /// </summary>
    private async Task<JsonElement?> GetAsync(string url, CancellationToken ct)
    {
        const int maxAttempts = 6;
        // The loop ends only by return or throw; with waits of 3, 6, 9, 12 and 15 seconds, a sixth
        // 503 or 429 reaches the throw.
        for (int attempt = 1; ; attempt++)
        {
            await Limiter.WaitAsync(ct);

            using var response = await _http.GetAsync(url, ct);
            if (response.StatusCode == HttpStatusCode.NotFound) return null;

            if ((response.StatusCode == HttpStatusCode.ServiceUnavailable
                 || response.StatusCode == HttpStatusCode.TooManyRequests)
                && attempt < maxAttempts)
            {
                var backoff = TimeSpan.FromSeconds(3 * attempt);
                await Task.Delay(backoff, ct);
                continue;
            }

            if (!response.IsSuccessStatusCode)
                throw DomainError.Of(m => new InvalidOperationException(m),
                    "msg.err.musicbrainz_http_status", ("status", (int)response.StatusCode), ("url", url));

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // Clone is needed because the document is disposed when the method returns.
            return doc.RootElement.Clone();
        }
    }
}
