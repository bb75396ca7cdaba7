/*
 * Stands in for the three metadata web APIs, answering from the sample catalogue in the shapes the
 * providers read: MusicBrainz ws/2 (ISRC, recording search and lookup, release labels) under
 * /musicbrainz/ws/2, Discogs (release search, release, token identity; "Discogs token=" must equal
 * StandIn:DiscogsToken) under /discogs, and Beatport v4 under /beatport/v4 with its login flow:
 * docs page, login (StandIn:BeatportUsername/Password) setting a session cookie, authorize
 * redirecting with a one-time code, token exchange, then bearer-checked catalogue search and
 * release. An unknown artist/title finds nothing: an empty list, or 404 for a lookup by id.
 */
using System.Text.RegularExpressions;

namespace StandInServer;

public static partial class MetadataEndpoints
{
    public const string MusicBrainzPrefix = "/musicbrainz/ws/2";
    public const string DiscogsPrefix = "/discogs";
    public const string BeatportPrefix = "/beatport/v4";

    public static void MapMetadata(this WebApplication app, Catalogue catalogue, StandInSettings settings)
    {
        MapMusicBrainz(app.MapGroup(MusicBrainzPrefix), catalogue);
        MapDiscogs(app.MapGroup(DiscogsPrefix), catalogue, settings);
        MapBeatport(app.MapGroup(BeatportPrefix), catalogue, settings);
    }

    // ----- MusicBrainz ------------------------------------------------------------------------

    private static void MapMusicBrainz(RouteGroupBuilder mb, Catalogue catalogue)
    {
        var notFound = () => Results.Json(new { error = "Not Found" }, statusCode: StatusCodes.Status404NotFound);

        mb.MapGet("/isrc/{isrc}", (string isrc) =>
        {
            var found = catalogue.Tracks.Where(t => string.Equals(t.Isrc, isrc, StringComparison.OrdinalIgnoreCase)).ToList();
            return found.Count == 0 ? notFound() : Results.Json(new { isrc, recordings = found.Select(t => RecordingSummary(t, null)) });
        });

        // Lucene query as the provider builds it: recording:"T" AND artist:"A".
        mb.MapGet("/recording", (string? query, int? limit) =>
        {
            if (string.IsNullOrWhiteSpace(query))
                return Results.Json(new { error = "Invalid query" }, statusCode: StatusCodes.Status400BadRequest);
            var title = Field(query, "recording");
            var artist = Field(query, "artist");
            // Hits score 100 when both title and artist match after normalizing and 90 otherwise,
            // unlike MusicBrainz, which gives each hit its own relevance score from 0 to 100.
            var hits = catalogue.Tracks
                .Where(t => (title is null || Catalogue.Loose(t.Title, title)) && (artist is null || Catalogue.Loose(t.Artist, artist)))
                .Select(t => (Track: t, Score: Catalogue.Normalize(t.Title) == Catalogue.Normalize(title)
                                               && Catalogue.Normalize(t.Artist) == Catalogue.Normalize(artist) ? 100 : 90))
                .OrderByDescending(x => x.Score).Take(Math.Clamp(limit ?? 25, 1, 100)).ToList();
            // Any offset argument is ignored, so offset is always 0 and count is only the number
            // of hits returned; MusicBrainz pages with offset and reports count as the total
            // number of matches.
            return Results.Json(new { count = hits.Count, offset = 0, recordings = hits.Select(x => RecordingSummary(x.Track, x.Score)) });
        });

        mb.MapGet("/recording/{id}", (string id) =>
        {
            if (catalogue.ById(id) is not { } t) return notFound();
            var genres = t.Genres ?? [];
            return Results.Json(new
            {
                id = t.Id,
                title = t.Title,
                length = t.DurationSeconds * 1000,
                genres = genres.Select((g, i) => new { name = g, count = genres.Count - i }),
                tags = (t.Styles ?? []).Select(s => new { name = s, count = 1 }),
                releases = t.Album is null ? [] : new[]
                {
                    new { id = Catalogue.MusicBrainzReleaseId(t.Album), title = t.Album, status = "Official", date = t.ReleaseDate, country = t.Country },
                },
            });
        });

        mb.MapGet("/release/{id}", (string id) =>
        {
            if (catalogue.AlbumOfMusicBrainzRelease(id) is not { } album) return notFound();
            var first = catalogue.Tracks.First(t => t.Album == album);
            return Results.Json(new Dictionary<string, object?>
            {
                ["id"] = id,
                ["title"] = album,
                ["date"] = first.ReleaseDate,
                ["country"] = first.Country,
                ["label-info"] = first.Label is null ? Array.Empty<object>() : new object[]
                {
                    new Dictionary<string, object?> { ["label"] = new { name = first.Label }, ["catalog-number"] = first.CatalogNumber },
                },
            });
        });
    }

    private static object RecordingSummary(CatalogueTrack t, int? score) =>
        new { id = t.Id, score, title = t.Title, length = t.DurationSeconds * 1000 };

    /// <summary>The quoted value of field:"…" in a Lucene query, with backslash escapes undone.</summary>
    private static string? Field(string query, string field)
    {
        var m = Regex.Match(query, field + @":""((?:[^""\\]|\\.)*)""");
        return m.Success ? Regex.Replace(m.Groups[1].Value, @"\\(.)", "$1") : null;
    }

    // ----- Discogs ----------------------------------------------------------------------------

    private static void MapDiscogs(RouteGroupBuilder discogs, Catalogue catalogue, StandInSettings settings)
    {
        discogs.AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Discogs token=", StringComparison.Ordinal) ? header["Discogs token=".Length..] : null;
            return StandInSettings.Matches(settings.DiscogsToken, token)
                ? await next(context)
                : Results.Json(new { message = "You must authenticate to access this resource." }, statusCode: StatusCodes.Status401Unauthorized);
        });

        // Only the username comes back, while the Discogs identity answer also carries the user
        // id, resource URL and consumer name.
        discogs.MapGet("/oauth/identity", () => Results.Json(new { username = settings.DiscogsUsername }));

        discogs.MapGet("/database/search", (string? q, string? artist, string? track, int? per_page) =>
        {
            var tracks = q is null ? catalogue.Tracks.ToList() : catalogue.Search(q);
            var releases = tracks
                .Where(t => (artist is null || Catalogue.Loose(t.Artist, artist)) && (track is null || Catalogue.Loose(t.Title, track)))
                .Select(catalogue.ReleaseOf).Where(n => n > 0).Distinct()
                .Take(Math.Clamp(per_page ?? 50, 1, 100)).ToList();
            // Pagination is always a single first page, whatever page is asked for, and items
            // counts only the releases returned; Discogs pages its search results and counts all
            // matches.
            return Results.Json(new
            {
                pagination = new { page = 1, pages = 1, per_page = per_page ?? 50, items = releases.Count },
                results = releases.Select(n =>
                {
                    var first = catalogue.TracksOfRelease(n)[0];
                    return new
                    {
                        id = n, type = "release", title = $"{first.Artist} - {first.Album}", year = first.Year?.ToString(),
                        country = first.Country, label = new[] { first.Label }, catno = first.CatalogNumber, uri = $"/release/{n}",
                    };
                }),
            });
        });

        discogs.MapGet("/releases/{id:long}", (long id) =>
        {
            var tracks = catalogue.TracksOfRelease(id);
            if (tracks.Count == 0) return Results.Json(new { message = "Release not found." }, statusCode: StatusCodes.Status404NotFound);
            var first = tracks[0];
            return Results.Json(new
            {
                id, title = first.Album, year = first.Year ?? 0, country = first.Country,
                uri = $"https://www.discogs.com/release/{id}",
                artists = tracks.Select(t => t.Artist).Distinct().Select(a => new { name = a }),
                genres = tracks.SelectMany(t => t.Genres ?? []).Distinct(),
                styles = tracks.SelectMany(t => t.Styles ?? []).Distinct(),
                labels = first.Label is null ? [] : new[] { new { name = first.Label, catno = first.CatalogNumber ?? "none" } },
                tracklist = tracks.Select((t, i) => new { position = (i + 1).ToString(), title = t.Title, duration = Catalogue.Duration(t.DurationSeconds) }),
            });
        });
    }

    // ----- Beatport ---------------------------------------------------------------------------

    private static void MapBeatport(RouteGroupBuilder bp, Catalogue catalogue, StandInSettings settings)
    {
        var sessions = new Dictionary<string, string>();
        var codes = new Dictionary<string, string>();
        var tokens = new Dictionary<string, DateTime>();
        var gate = new Lock();
        var secret = () => Guid.NewGuid().ToString("N");

        bp.MapGet("/docs/", () => Results.Content("<!doctype html><html><body><h1>API docs</h1></body></html>", "text/html"));

        bp.MapPost("/auth/login/", async (HttpRequest request, HttpResponse response) =>
        {
            Dictionary<string, string?>? body;
            try { body = await request.ReadFromJsonAsync<Dictionary<string, string?>>(); }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException) { body = null; }
            var username = body?.GetValueOrDefault("username");
            if (!StandInSettings.Matches(settings.BeatportUsername, username)
                || !StandInSettings.Matches(settings.BeatportPassword, body?.GetValueOrDefault("password")))
                return Results.Json(new { detail = "Invalid credentials." }, statusCode: StatusCodes.Status401Unauthorized);
            var session = secret();
            lock (gate) sessions[session] = username!;
            response.Cookies.Append("sessionid", session, new CookieOptions { Path = "/", HttpOnly = true });
            return Results.Json(new { username });
        });

        bp.MapGet("/auth/o/authorize/", (HttpRequest request, string? response_type, string? client_id, string? redirect_uri) =>
        {
            string? user;
            lock (gate) user = request.Cookies["sessionid"] is { } s ? sessions.GetValueOrDefault(s) : null;
            if (user is null)
                return Results.Json(new { detail = "Authentication credentials were not provided." }, statusCode: StatusCodes.Status401Unauthorized);
            if (response_type != "code" || string.IsNullOrEmpty(client_id) || string.IsNullOrEmpty(redirect_uri))
                return Results.Json(new { error = "invalid_request" }, statusCode: StatusCodes.Status400BadRequest);
            var code = secret();
            lock (gate) codes[code] = user;
            return Results.Redirect(redirect_uri + (redirect_uri.Contains('?') ? "&" : "?") + "code=" + code);
        });

        bp.MapPost("/auth/o/token/", (string? code, string? grant_type) =>
        {
            lock (gate)
            {
                if (grant_type != "authorization_code" || code is null || !codes.Remove(code))
                    return Results.Json(new { error = "invalid_grant" }, statusCode: StatusCodes.Status400BadRequest);
                var token = secret();
                tokens[token] = DateTime.UtcNow.AddHours(1);
                return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
            }
        });

        var catalog = bp.MapGroup("/catalog").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : "";
            bool valid;
            lock (gate) valid = tokens.TryGetValue(token, out var until) && until > DateTime.UtcNow;
            return valid ? await next(context) : Results.Json(new { detail = "Invalid token." }, statusCode: StatusCodes.Status401Unauthorized);
        });

        catalog.MapGet("/search/", (string? q, int? per_page) => Results.Json(new
        {
            tracks = catalogue.Search(q ?? "").Take(Math.Clamp(per_page ?? 10, 1, 100)).Select(t =>
            {
                var release = catalogue.ReleaseOf(t);
                return new
                {
                    id = catalogue.NumberOf(t), name = t.Title, mix_name = "Original Mix",
                    slug = string.Join('-', Catalogue.Words(t.Title)),
                    artists = new[] { new { name = t.Artist } },
                    length_ms = t.DurationSeconds * 1000, bpm = t.Bpm,
                    key = t.Key is null ? null : new { name = t.Key },
                    genre = t.Genres is [var g, ..] ? new { name = g } : null,
                    sub_genre = t.Styles is [var s, ..] ? new { name = s } : null,
                    isrc = t.Isrc, publish_date = t.ReleaseDate,
                    release = release == 0 ? null : new { id = release, name = t.Album, label = new { name = t.Label } },
                };
            }),
        }));

        catalog.MapGet("/releases/{id:long}/", (long id) =>
        {
            var tracks = catalogue.TracksOfRelease(id);
            if (tracks.Count == 0) return Results.Json(new { detail = "Not found." }, statusCode: StatusCodes.Status404NotFound);
            var first = tracks[0];
            return Results.Json(new
            {
                id, name = first.Album, catalog_number = first.CatalogNumber,
                label = new { name = first.Label }, publish_date = first.ReleaseDate, new_release_date = first.ReleaseDate,
            });
        });
    }
}
