/*
 * Looks up a track on Beatport's v4 API and returns the first search result whose artist, title
 * and duration agree with the query, adding label, catalogue number and year from the track's
 * release. Each FetchAsync first gets a bearer token from GetTokenAsync, which either reuses a
 * token cached per username in the static Tokens dictionary or runs the full login in
 * AuthorizeAsync. TokenLock serialises every read and write of that dictionary and every login.
 * All instances share one HttpClient and one rate limiter for catalog calls. AuthorizeAsync
 * instead builds its own client with a cookie jar, so that the session cookie carries from one
 * login step to the next.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Metadata;

/// <summary>
/// Beatport przez API v4 — wymaga konta (login+hasło z Ustawień). Logowanie: POST /auth/login,
/// potem kod autoryzacji z /auth/o/authorize wymieniany na token w /auth/o/token; client_id
/// pobierany ze strony /v4/docs. Wyszukiwanie i szczegóły wydań to GET z Bearer access_token.
/// </summary>
public sealed partial class BeatportMetadataProvider : IMetadataProvider
{
    private const string ApiBase = "https://api.beatport.com/v4";
    private const string RedirectUri = "https://api.beatport.com/v4/auth/o/post-message/";
    private const string FallbackClientId = "YOUR_BEATPORT_CLIENT_ID";

    /// <summary>
    /// The limiter is static, so it spaces catalog requests across all instances. It is awaited
    /// before every request, including the release lookup, so one FetchAsync may wait twice.
    /// </summary>
    private static readonly MetadataHttp.RateLimiter Limiter = new(TimeSpan.FromMilliseconds(700));

    // cache tokenów per konto na czas działania programu
    private static readonly Dictionary<string, (string Access, DateTime Expires)> Tokens = [];
    /// <summary>
    /// Tokens is a plain Dictionary, so it is touched only while this semaphore is held. Holding it
    /// also means concurrent fetches for one account wait for a single login instead of each
    /// starting its own.
    /// </summary>
    private static readonly SemaphoreSlim TokenLock = new(1, 1);
    /// <summary>
    /// The Authorization header is set on each request message rather than on the client, because
    /// tokens differ per account.
    /// </summary>
    private static readonly HttpClient SharedHttp = MetadataHttp.CreateClient();

    private string _username, _password;

    public BeatportMetadataProvider(string username, string password)
    {
        _username = username;
        _password = password;
    }

    public string Name => "beatport";

    public async Task<MetadataFragment?> FetchAsync(MetadataQuery query, CancellationToken ct)
    {
        var token = await GetTokenAsync(ct);
        var http = SharedHttp;

        // The query is the artist plus the title cut at the first " - ", e.g. "Floatation -
        // Extended Mix" searches for "<artist> Floatation".
        var q = $"{query.Artist} {StripVersion(query.Title)}";
        await Limiter.WaitAsync(ct);
        using var response = await SendAsync(http, token,
            $"https://api.beatport.com/v4/catalog/search/?type=tracks&per_page=10&q={Uri.EscapeDataString(q)}", ct);
        // A 401 is checked before EnsureSuccessStatusCode so that it drops the cached token and
        // gets its own message. Other failure statuses throw from EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            // token odrzucony — usuwamy go z cache, kolejna próba zaloguje się od nowa
            await InvalidateTokenAsync();
            throw new InvalidOperationException(
                "Beatport odrzucił token (401) — spróbuj ponownie; jeśli się powtarza, sprawdź login/hasło w Ustawieniach.");
        }
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(ct);

        using var doc = JsonDocument.Parse(json);
        // If the response has no "tracks" property, the result is null.
        if (!doc.RootElement.TryGetProperty("tracks", out var tracks))
            return null;

        foreach (var track in tracks.EnumerateArray())
        {
            var name = Str(track, "name") ?? "";
            var mix = Str(track, "mix_name");
            // "Original Mix" counts as the bare name. Other mixes are appended, e.g. name
            // "Floatation" with mix "Extended Mix" gives "Floatation (Extended Mix)".
            var fullTitle = string.IsNullOrEmpty(mix) || mix.Equals("Original Mix", StringComparison.OrdinalIgnoreCase)
                ? name
                : $"{name} ({mix})";

            var artists = track.TryGetProperty("artists", out var trackArtists)
                ? trackArtists.EnumerateArray().Select(a => Str(a, "name") ?? "").ToList()
                : [];
            // Artists are compared as normalised substrings in either direction, so a query artist
            // "A & B" accepts a track that lists only "A".
            if (!artists.Any(a => MetadataHttp.Normalize(a).Contains(MetadataHttp.Normalize(query.Artist))
                                  || MetadataHttp.Normalize(query.Artist).Contains(MetadataHttp.Normalize(a))))
                continue;
            // The title passes if the full title matches the query title, or if the bare name
            // matches the query title with its " - " suffix removed.
            if (!MetadataHttp.TitlesMatch(fullTitle, query.Title)
                && !MetadataHttp.TitlesMatch(name, StripVersion(query.Title)))
                continue;

            // Milliseconds are truncated to whole seconds, e.g. 245900 gives 245.
            int? lengthSec = track.TryGetProperty("length_ms", out var lengthMs) && lengthMs.ValueKind == JsonValueKind.Number
                ? (int)(lengthMs.GetInt64() / 1000)
                : null;
            if (!MetadataHttp.DurationMatches(query.Duration, lengthSec, toleranceSec: 4))
                continue;

            string? label = null, catno = null, album = null;
            int? year = null;
            if (track.TryGetProperty("release", out var release) && release.ValueKind == JsonValueKind.Object)
            {
                album = Str(release, "name");
                label = release.TryGetProperty("label", out var ql) && ql.ValueKind == JsonValueKind.Object ? Str(ql, "name") : null;
                // The release is fetched only for a candidate that has passed every filter. If
                // that request fails, the catalogue number stays null and the year falls back to
                // the track.
                if (release.TryGetProperty("id", out var relId))
                {
                    await Limiter.WaitAsync(ct);
                    using var relResponse = await SendAsync(http, token, $"{ApiBase}/catalog/releases/{relId.GetInt64()}/", ct);
                    if (relResponse.IsSuccessStatusCode)
                    {
                        using var relDoc = JsonDocument.Parse(await relResponse.Content.ReadAsStringAsync(ct));
                        var rel = relDoc.RootElement;
                        catno = Str(rel, "catalog_number");
                        // A label found in the search result wins. The release's label only fills
                        // a missing one.
                        label ??= rel.TryGetProperty("label", out var rl) && rl.ValueKind == JsonValueKind.Object ? Str(rl, "name") : null;
                        var date = Str(rel, "publish_date") ?? Str(rel, "new_release_date");
                        // The year is the first four characters of the date, e.g. "2019-05-03"
                        // gives 2019. publish_date is preferred over new_release_date.
                        if (date?.Length >= 4 && int.TryParse(date[..4], out var y))
                            year = y;
                    }
                }
            }
            // The track's own publish_date is used only when the release gave no year.
            year ??= Str(track, "publish_date") is { } pd && pd.Length >= 4 && int.TryParse(pd[..4], out var pubYear) ? pubYear : null;

            var genre = track.TryGetProperty("genre", out var g) && g.ValueKind == JsonValueKind.Object ? Str(g, "name") : null;
            var style = track.TryGetProperty("sub_genre", out var sg) && sg.ValueKind == JsonValueKind.Object ? Str(sg, "name") : null;
            var key = track.TryGetProperty("key", out var kk) && kk.ValueKind == JsonValueKind.Object ? Str(kk, "name") : null;
            var bpm = track.TryGetProperty("bpm", out var b) && b.ValueKind == JsonValueKind.Number ? b.GetDouble() : (double?)null;
            var isrc = Str(track, "isrc");
            // The id is 0 when the property is absent.
            var id = track.TryGetProperty("id", out var idEl) ? idEl.GetInt64() : 0;
            var slug = Str(track, "slug") ?? "track";

            // The first candidate to pass is returned, in the order the API listed them. A length
            // of 245 s shows in Source as " 4:05".
            return new MetadataFragment(
                Genres: genre is not null ? [genre] : null,
                Styles: style is not null ? [style] : null,
                Bpm: bpm,
                MusicalKey: NormalizeKey(key),
                Label: label,
                CatalogNumber: catno,
                Year: year,
                Album: album,
                Remixers: null,
                Isrc: isrc,
                Source: $"track {id} \"{fullTitle}\"" + (lengthSec is null ? "" : $" {lengthSec / 60}:{lengthSec % 60:00}"),
                Url: $"https://www.beatport.com/track/{slug}/{id}");
        }
        // Null is returned when no result passes the artist, title and duration filters.
        return null;
    }

    private static Task<HttpResponseMessage> SendAsync(HttpClient http, string token, string url, CancellationToken ct)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return http.SendAsync(request, ct);
    }

    // Beatport: "B# Min"; YTM/elsewhere: "Bb Maj" / "B Minor" — jeden schemat, rozsądne połącznie
    private static string? NormalizeKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return null;
        // diakrytyki bywają różnie kodowane: ♯ vs # to inne znaki
        var parts = key.Replace('♯', '#').Replace('♭', 'b').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A key that does not split into exactly two words is returned as it came in, without the
        // ♯/♭ replacement. Otherwise "B♭ Minor" becomes "Bb minor" and "B# Min" becomes "B# min".
        if (parts.Length != 2)
            return key;
        return $"{parts[0]} {parts[1].ToLowerInvariant()}";
    }

    // "Floatation - Extended Mix" → "Floatation"
    private static string StripVersion(string title)
    {
        var sep = title.IndexOf(" - ", StringComparison.Ordinal);
        // sep > 0 keeps a title that begins with " - " whole. Only the first separator counts.
        return sep > 0 ? title[..sep] : title;
    }

    private static string? Str(JsonElement el, string prop)
        => el.TryGetProperty(prop, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>Test logowania z Ustawień — zwraca nazwę zalogowanego konta.</summary>
    public static async Task<string> LoginAndGetUsernameAsync(string username, string password, CancellationToken ct)
    {
        // The lock is needed because AuthorizeAsync writes Tokens. A successful test therefore
        // also caches a token for that username.
        await TokenLock.WaitAsync(ct);
        try
        {
            var (_, name) = await AuthorizeAsync(username, password, ct);
            return name;
        }
        finally
        {
            TokenLock.Release();
        }
    }

    private async Task<string> GetTokenAsync(CancellationToken ct)
    {
        await TokenLock.WaitAsync(ct);
        try
        {
            // A cached token is reused only while it has more than a minute left, so it does not
            // expire during the requests that follow.
            if (Tokens.TryGetValue(_username, out var cached) && cached.Expires > DateTime.UtcNow.AddMinutes(1))
                return cached.Access;

            // The lock stays held for the whole network login, so other fetches wait rather than
            // log in in parallel.
            var (token, _) = await AuthorizeAsync(_username, _password, ct);
            return token.Access;
        }
        finally
        {
            TokenLock.Release();
        }
    }

    private async Task InvalidateTokenAsync()
    {
        // No cancellation token is passed, so the invalidation cannot be abandoned partway.
        await TokenLock.WaitAsync();
        try
        {
            Tokens.Remove(_username);
        }
        finally
        {
            TokenLock.Release();
        }
    }

    // Pełny przepływ logowania jak przeglądarka: POST /v4/auth/login (JSON) ustawia
    // sessionid w cookie jarze, GET /v4/auth/o/authorize po zalogowanym sessionie zwraca 302 z
    // ?code=..., ten kod wymienia się na token POST-em (grant_type=authorization_code).
    private static async Task<((string Access, DateTime Expires), string Username)> AuthorizeAsync(string username, string password, CancellationToken ct)
    {
        // jeden HttpClient = jedna sesja = jeden cookie jar = spójny sessionid między krokami
        var cookies = new CookieContainer();
        // Turning off automatic redirects makes the authorize step return its 302 so Location can
        // be read. The cookie container keeps the sessionid set by the login POST.
        var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = true, CookieContainer = cookies };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("EvdaVo.HydraTION/1.0 (+https://music-tagger.example)");

        // The client id is looked up again on every login. FallbackClientId is used when the
        // lookup returns null.
        var clientId = await FetchClientIdAsync(http, ct) ?? FallbackClientId;

        using var login = await http.PostAsJsonAsync($"{ApiBase}/auth/login/", new { username, password }, ct);
        var loginBody = await login.Content.ReadAsStringAsync(ct);
        // Login counts as successful only with a 2xx status and a body containing a "username"
        // key.
        if (!login.IsSuccessStatusCode || !loginBody.Contains("\"username\""))
            throw new InvalidOperationException($"Beatport: logowanie nieudane ({(int)login.StatusCode}). {Trim(loginBody)}");
        using var loginDoc = JsonDocument.Parse(loginBody);
        // The account name comes from the login response and falls back to the username that was
        // passed in.
        var account = Str(loginDoc.RootElement, "username") ?? username;

        using var authorize = await http.GetAsync(
            $"{ApiBase}/auth/o/authorize/?response_type=code&client_id={clientId}&redirect_uri={Uri.EscapeDataString(RedirectUri)}", ct);
        var location = authorize.Headers.Location?.ToString();
        if (location is null)
            throw new InvalidOperationException($"Beatport OAuth: brak przekierowania z kodem ({(int)authorize.StatusCode}). {Trim(await authorize.Content.ReadAsStringAsync(ct))}");
        // The code is the value of the first code= parameter in the redirect's Location. An empty
        // capture throws below.
        var code = Regex.Match(location, @"[?&]code=([^&]+)").Groups[1].Value;
        if (code.Length == 0)
            throw new InvalidOperationException("Beatport OAuth: przekierowanie bez kodu autoryzacji.");

        // The exchange parameters go in the query string, with an empty body.
        using var tokenResponse = await http.PostAsync(
            $"{ApiBase}/auth/o/token/?code={Uri.EscapeDataString(code)}&grant_type=authorization_code&redirect_uri={Uri.EscapeDataString(RedirectUri)}&client_id={clientId}",
            new StringContent(""), ct);
        var tokenBody = await tokenResponse.Content.ReadAsStringAsync(ct);
        if (!tokenResponse.IsSuccessStatusCode)
            throw new InvalidOperationException($"Beatport OAuth: wymiana kodu na token nieudana ({(int)tokenResponse.StatusCode}). {Trim(tokenBody)}");
        using var tokenDoc = JsonDocument.Parse(tokenBody);
        var access = Str(tokenDoc.RootElement, "access_token") ?? throw new InvalidOperationException("Beatport OAuth: brak access_token.");
        // Without a numeric expires_in, the token is assumed to last 3600 s.
        var expiresIn = tokenDoc.RootElement.TryGetProperty("expires_in", out var ei) && ei.ValueKind == JsonValueKind.Number ? ei.GetInt32() : 3600;
        var result = (access, DateTime.UtcNow.AddSeconds(expiresIn));
        // The token is cached under the username passed in, not under the account name the server
        // returned.
        Tokens[username] = result;
        return (result, account);
    }

    // Beatport ukrywa OAuth client_id w głównym bundlu frontendu (v4/docs) — bierzemy go z niego,
    // zamiast wpisywać sztywno; sztywny klient (FallbackClientId) zachowany jako ostateczność.
    private static async Task<string?> FetchClientIdAsync(HttpClient http, CancellationToken ct)
    {
        try
        {
            var html = await http.GetStringAsync($"{ApiBase}/docs/", ct);
            foreach (Match script in ScriptSrc().Matches(html))
            {
                var js = await http.GetStringAsync("https://api.beatport.com" + script.Groups[1].Value, ct);
                var m = ClientId().Match(js);
                if (m.Success)
                    return m.Groups[1].Value;
            }
        }
        catch (Exception)
        {
        }
        return null;
    }

    /// <summary>
    /// Limits response bodies quoted in error messages to 200 characters plus an ellipsis.
    /// </summary>
    private static string Trim(string s) => s.Length <= 200 ? s : s[..200] + "…";

    /// <summary>
    /// Captures the path inside src="…" that starts with /static/ and ends in .js. The host is
    /// prefixed when the script is fetched.
    /// </summary>
    [GeneratedRegex("src=\"(/static/[^\"]+\\.js)\"")]
    private static partial Regex ScriptSrc();

    /// <summary>
    /// Captures the text between the single quotes that follow API_CLIENT_ID: in a script.
    /// </summary>
    [GeneratedRegex("API_CLIENT_ID: '([^']+)'")]
    private static partial Regex ClientId();
}
