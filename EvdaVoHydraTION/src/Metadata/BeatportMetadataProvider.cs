/*
 * Looks up one track in the Beatport v4 catalogue and turns the first matching search hit into a
 * metadata fragment. FetchAsync first gets a bearer token from GetTokenAsync. That method returns
 * a cached token or runs AuthorizeAsync, which logs in within a cookie session, reads a code from
 * the authorize redirect and exchanges the code for a token. Tokens live in a static dictionary
 * keyed by username and guarded by a semaphore, so all instances share them. Every catalogue
 * request waits on one shared rate limiter first, and a 401 from the search drops the cached token
 * before the error is thrown.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using EvdaVo.HydraTION;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Metadata;

/// <summary>
/// Beatport v4 API (oficjalny OAuth, jako player.beatport.com): login na konto użytkownika →
/// code → token. Token cachowany po loginie do wygaśnięcia.
/// </summary>
public sealed partial class BeatportMetadataProvider : IMetadataProvider
{
    /// <summary>
    /// Static, so one limiter with a 700 ms interval is shared by all instances; the search and
    /// each release lookup both wait on it.
    /// </summary>
    static readonly MetadataHttp.RateLimiter Limiter = new(TimeSpan.FromMilliseconds(700));

    const string ApiBase = "https://api.beatport.com/v4";
    /// <summary>
    /// The same redirect URI must be sent to both the authorize and the token endpoints, because
    /// the code is bound to it; the code is read from the redirect Location rather than by
    /// following it.
    /// </summary>
    const string RedirectUri = "https://api.beatport.com/v4/auth/o/post-message/";
    const string FallbackClientId = "<beatport-client-id>";
    /// <summary>
    /// Maps a username to its access token and absolute UTC expiry; being static, every provider
    /// for the same account reuses one token.
    /// </summary>
    static readonly Dictionary<string, (string Token, DateTime Valid)> Tokens = [];
    /// <summary>
    /// Single-slot lock, so concurrent fetches with an expired token run only one login at a time;
    /// later waiters then find the fresh cache entry.
    /// </summary>
    static readonly SemaphoreSlim TokenLock = new(1, 1);

    static readonly HttpClient SharedHttp = MetadataHttp.CreateClient();

    public BeatportMetadataProvider(string username, string password, string? baseAddress = null)
    {
        this.username = username;
        this.password = password;
        apiBase = (baseAddress ?? ApiBase).TrimEnd('/');
    }
    string username, password;
    /// <summary>The v4 API address requests and the login go to; ApiBase unless another is given.</summary>
    readonly string apiBase;

    public string Name => "beatport";

    /// <summary>
    /// Returns the first search hit that passes the artist, title and duration checks, or null when
    /// the response has no tracks array or nothing matches; hits after the first match are never
    /// examined.
    /// </summary>
    public async Task<MetadataFragment?> FetchAsync(MetadataQuery query, CancellationToken ct)
    {
        var token = await GetTokenAsync(ct);
        var http = SharedHttp;
        // Search text drops everything after the first " - " in the title so a version suffix
        // doesn't narrow the search: artist "X" with title "Song - Live" searches "X Song".
        var q = query.Artist + " " + StripVersion(query.Title);
        await Limiter.WaitAsync(ct);
        using var response = await SendAsync(http, token, $"{apiBase}/catalog/search/?type=tracks&per_page=10&q={Uri.EscapeDataString(q)}", ct);
        // A 401 means the cached token is no longer accepted; removing it makes the next call log
        // in again instead of reusing the token until its stored expiry.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            await InvalidateTokenAsync();
            throw DomainError.Of<InvalidOperationException>(m => new InvalidOperationException(m), "msg.err.beatport_token_rejected");
        }
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        if (!doc.RootElement.TryGetProperty("tracks", out var tracks)) return null;
        foreach (var track in tracks.EnumerateArray())
        {
            var name = Str(track, "name") ?? "";
            var mix = Str(track, "mix_name");
            // Rebuilds the displayed title: a mix name is appended in parentheses unless it is
            // empty or "Original Mix", so name "Song" with mix "Extended Mix" becomes "Song
            // (Extended Mix)".
            var fullTitle = string.IsNullOrEmpty(mix) || mix.Equals("Original Mix", StringComparison.OrdinalIgnoreCase)
                ? name : $"{name} ({mix})";
            var artists = track.TryGetProperty("artists", out var ar) ? ar.EnumerateArray().Select(a => Str(a, "name") ?? "").ToList() : [];
            // The artist check is a containment test in either direction on normalized names, so a
            // shorter credited name inside the query artist also passes; a hit with no artists
            // array always fails this check.
            if (!artists.Any(a => MetadataHttp.Normalize(a).Contains(MetadataHttp.Normalize(query.Artist))
                || MetadataHttp.Normalize(query.Artist).Contains(MetadataHttp.Normalize(a)))) continue;
            // Accepts either the full title with mix compared to the query title, or the bare name
            // compared to the query title with its version suffix stripped.
            if (!MetadataHttp.TitlesMatch(fullTitle, query.Title)
                && !MetadataHttp.TitlesMatch(name, StripVersion(query.Title))) continue;
            // Length is truncated to whole seconds, so 245900 ms gives 245; a missing or
            // non-numeric length stays null and is passed to DurationMatches as is.
            int? lengthSec = track.TryGetProperty("length_ms", out var len) && len.ValueKind == JsonValueKind.Number
                ? (int)(len.GetInt64() / 1000) : null;
            if (!MetadataHttp.DurationMatches(query.Duration, lengthSec, 4)) continue;

            string? label = null, catno = null, album = null; int? year = null;
            if (track.TryGetProperty("release", out var rel) && rel.ValueKind == JsonValueKind.Object)
            {
                album = Str(rel, "name");
                label = rel.TryGetProperty("label", out var ll) && ll.ValueKind == JsonValueKind.Object ? Str(ll, "name") : null;
                // Catalogue number and release date come only from a separate, rate-limited
                // release request; if that request fails it is ignored and those fields stay null.
                if (rel.TryGetProperty("id", out var rid))
                {
                    await Limiter.WaitAsync(ct);
                    using var relResponse = await SendAsync(http, token, $"{apiBase}/catalog/releases/{rid.GetInt64()}/", ct);
                    if (relResponse.IsSuccessStatusCode)
                    {
                        using var relationship = JsonDocument.Parse(await relResponse.Content.ReadAsStringAsync(ct));
                        var releaseRoot = relationship.RootElement;
                        catno = Str(releaseRoot, "catalog_number");
                        // The label embedded in the search hit wins, and the release's own label
                        // is used only when that one was missing.
                        label ??= releaseRoot.TryGetProperty("label", out var rl) && rl.ValueKind == JsonValueKind.Object ? Str(rl, "name") : null;
                        var date = Str(releaseRoot, "publish_date") ?? Str(releaseRoot, "new_release_date");
                        // The year is the first four characters of the date, so "2021-03-05" gives
                        // 2021; a shorter or non-numeric date leaves the year unset.
                        if (date?.Length >= 4 && int.TryParse(date[..4], out var y)) year = y;
                    }
                }
            }
            // The track's own publish date is used only when the release gave no year.
            year ??= Str(track, "publish_date") is { Length: >= 4 } pd && int.TryParse(pd[..4], out var py) ? py : null;
            var genre = track.TryGetProperty("genre", out var g) && g.ValueKind == JsonValueKind.Object ? Str(g, "name") : null;
            var sub = track.TryGetProperty("sub_genre", out var sg) && sg.ValueKind == JsonValueKind.Object ? Str(sg, "name") : null;
            var key = track.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.Object ? Str(k, "name") : null;
            double? bpm = track.TryGetProperty("bpm", out var bp) && bp.ValueKind == JsonValueKind.Number ? bp.GetDouble() : null;
            // A missing id gives 0, which then appears in both the hint and the URL.
            var id = track.TryGetProperty("id", out var idEl) ? idEl.GetInt64() : 0;
            var slug = Str(track, "slug") ?? "track";
            // The hint shows the length as m:ss, so 245 seconds becomes "4:05"; when the length is
            // unknown it is left out.
            return new MetadataFragment(
                Genres: genre is null ? null : (IReadOnlyList<string>)[genre],
                Styles: sub is null ? null : (IReadOnlyList<string>)[sub],
                Bpm: bpm,
                Key: NormalizeKey(key),
                Label: label,
                CatalogNumber: catno,
                Year: year,
                Album: album,
                Country: null,
                Isrc: Str(track, "isrc"),
                Match: $"track {id} \"{fullTitle}\"" + (lengthSec is { } s ? $" {s / 60}:{s % 60:00}" : ""),
                Url: $"https://www.beatport.com/track/{slug}/{id}");
        }
        return null;
    }

    static Task<HttpResponseMessage> SendAsync(HttpClient http, string token, string url, CancellationToken ct)
    {
        // A new message is built per call because the bearer header goes on the message and not on
        // the shared client's defaults.
        var r = new HttpRequestMessage(HttpMethod.Get, url);
        r.Headers.Authorization = new("Bearer", token);
        return http.SendAsync(r, ct);
    }

    // "A♯ Minor" → "A# minor"; inny format zostaje jak jest
    static string? NormalizeKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        // Only two-word keys are rewritten: sharp and flat signs become # and b and the second
        // word is lowercased. Any other shape is returned exactly as received, with its symbols
        // unchanged.
        var parts = key.Replace('♯', '#').Replace('♭', 'b').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 2 ? $"{parts[0]} {parts[1].ToLowerInvariant()}" : key;
    }

    /// <summary>Przycina wersję: "Deepest Romance - 2024 Remaster" → "Deepest Romance".</summary>
    static string StripVersion(string title)
    {
        // Only the first separator counts, so "A - B - C" becomes "A"; the i > 0 check keeps a
        // title that starts with " - " whole.
        var i = title.IndexOf(" - ", StringComparison.Ordinal);
        return i > 0 ? title[..i] : title;
    }

    /// <summary>
    /// Returns null when the property is absent or not a string, so JSON numbers or nulls never
    /// throw here.
    /// </summary>
    static string? Str(JsonElement el, string prop) =>
        el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Always performs a full login without reading the cache. It returns the account name from the
    /// login response, falling back to the given username, and also stores the new token.
    /// </summary>
    public static async Task<string> LoginAndGetUsernameAsync(string username, string password, CancellationToken ct,
        string? baseAddress = null)
    {
        // The login stores its token in the shared cache, so it takes the same lock as the fetches.
        await TokenLock.WaitAsync(ct);
        try { return (await AuthorizeAsync(username, password, (baseAddress ?? ApiBase).TrimEnd('/'), ct)).Username; }
        finally { TokenLock.Release(); }
    }

    async Task<string> GetTokenAsync(CancellationToken ct)
    {
        await TokenLock.WaitAsync(ct);
        try
        {
            // A cached token is reused only while more than one minute of its lifetime remains, so
            // a request never starts with a token that is about to expire.
            if (Tokens.TryGetValue(username, out var cached) && cached.Valid > DateTime.UtcNow.AddMinutes(1))
                return cached.Token;
            return (await AuthorizeAsync(username, password, apiBase, ct)).Token.Token;
        }
        finally { TokenLock.Release(); }
    }

    async Task InvalidateTokenAsync()
    {
        await TokenLock.WaitAsync();
        try { Tokens.Remove(username); }
        finally { TokenLock.Release(); }
    }

    static async Task<((string Token, DateTime Valid) Token, string Username)> AuthorizeAsync(
        string username, string password, string apiBase, CancellationToken ct)
    {
        // The redirect URI lives under the API address, as RedirectUri does under ApiBase.
        var redirectUri = apiBase == ApiBase ? RedirectUri : apiBase + "/auth/o/post-message/";
        // Each login gets its own handler and cookie container, which carries the session from the
        // login POST to the authorize request. Redirects are turned off so the authorize
        // response's Location header can be read directly.
        var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = true, CookieContainer = new() };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("EvdaVo.HydraTION/1.0 (+https://code.example/EvdaVo.HydraTION)");
        // Uses the client id scraped from the docs page when one is found, otherwise the built-in
        // fallback.
        var clientId = await FetchClientIdAsync(http, apiBase, ct) ?? FallbackClientId;
        using var login = await http.PostAsJsonAsync($"{apiBase}/auth/login/", new { username, password }, ct);
        var loginBody = await login.Content.ReadAsStringAsync(ct);
        // Success requires both a success status and a body containing a username property; the
        // error carries the status and at most 200 characters of the body.
        if (!login.IsSuccessStatusCode || !loginBody.Contains("\"username\""))
            throw DomainError.Of<InvalidOperationException>(m => new InvalidOperationException(m),
                "msg.err.beatport_login_failed", ("status", (int)login.StatusCode), ("detail", Trim(loginBody)));
        using var loginDoc = JsonDocument.Parse(loginBody);
        var account = Str(loginDoc.RootElement, "username") ?? username;
        using var authorize = await http.GetAsync(
            $"{apiBase}/auth/o/authorize/?response_type=code&client_id={clientId}&redirect_uri={Uri.EscapeDataString(redirectUri)}", ct);
        var location = authorize.Headers.Location?.ToString();
        if (location is null)
        {
            var body = await authorize.Content.ReadAsStringAsync(ct);
            throw DomainError.Of<InvalidOperationException>(m => new InvalidOperationException(m),
                "msg.err.beatport_oauth_no_redirect_code", ("status", (int)authorize.StatusCode), ("detail", Trim(body)));
        }
        // Takes the code query parameter from the redirect, so "...?code=abc&state=x" gives "abc";
        // when the parameter is absent the group is empty and the next check throws.
        var code = System.Text.RegularExpressions.Regex.Match(location, "[?&]code=([^&]+)").Groups[1].Value;
        if (code.Length == 0)
            throw DomainError.Of<InvalidOperationException>(m => new InvalidOperationException(m),
                "msg.err.beatport_oauth_redirect_no_code");
        // All token parameters travel in the query string, and the request body is empty.
        using var tokenResponse = await http.PostAsync(
            $"{apiBase}/auth/o/token/?code={Uri.EscapeDataString(code)}&grant_type=authorization_code&redirect_uri={Uri.EscapeDataString(redirectUri)}&client_id={clientId}",
            new StringContent(""), ct);
        var tokenBody = await tokenResponse.Content.ReadAsStringAsync(ct);
        if (!tokenResponse.IsSuccessStatusCode)
            throw DomainError.Of<InvalidOperationException>(m => new InvalidOperationException(m),
                "msg.err.beatport_oauth_token_exchange_failed",
                ("status", (int)tokenResponse.StatusCode), ("detail", Trim(tokenBody)));
        using var doc = JsonDocument.Parse(tokenBody);
        var token = Str(doc.RootElement, "access_token")
            ?? throw DomainError.Of<InvalidOperationException>(m => new InvalidOperationException(m),
                "msg.err.beatport_oauth_no_access_token");
        // A missing expires_in defaults to 3600 seconds; the expiry is stored as an absolute UTC
        // time so GetTokenAsync can compare it with the current time.
        var expires = doc.RootElement.TryGetProperty("expires_in", out var exp) && exp.ValueKind == JsonValueKind.Number
            ? exp.GetInt32() : 3600;
        var entry = (token, DateTime.UtcNow.AddSeconds(expires));
        // The cache key is the username that was passed in, not the account name returned by the
        // login.
        Tokens[username] = entry;
        return (entry, account);
    }

    /// <summary>Aktualny client_id odczytany ze skryptów strony dokumentacji API.</summary>
    static async Task<string?> FetchClientIdAsync(HttpClient http, string apiBase, CancellationToken ct)
    {
        // Loads the docs page, then each referenced /static script in page order, and returns the
        // first API_CLIENT_ID value it finds; any exception, cancellation included, ends in null
        // so the fallback id is used.
        try
        {
            var docs = await http.GetStringAsync($"{apiBase}/docs/", ct);
            foreach (System.Text.RegularExpressions.Match script in ScriptSrc().Matches(docs))
            {
                // Script paths are relative to the site, so the API host is prefixed to each one.
                var asset = await http.GetStringAsync(new Uri(apiBase).GetLeftPart(UriPartial.Authority) + script.Groups[1].Value, ct);
                var match = ClientId().Match(asset);
                if (match.Success) return match.Groups[1].Value;
            }
        }
        catch (Exception) { /* zostaje zapasowy client_id */ }
        return null;
    }

    /// <summary>
    /// Caps error details at 200 characters and adds an ellipsis when the text is cut.
    /// </summary>
    static string Trim(string s) => s.Length > 200 ? s[..200] + "…" : s;

    [System.Text.RegularExpressions.GeneratedRegex("src=\"(/static/[^\"]+\\.js)\"")]
    private static partial System.Text.RegularExpressions.Regex ScriptSrc();

    [System.Text.RegularExpressions.GeneratedRegex("API_CLIENT_ID: '([^']+)'")]
    private static partial System.Text.RegularExpressions.Regex ClientId();
}
