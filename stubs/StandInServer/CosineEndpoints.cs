/*
 * Stands in for the Cosine catalogue API (v1) under /cosine/api/v1: search, track card, similar
 * tracks, lookup by video link and the key holder's playlists (list, create, read, delete, add
 * and remove tracks). Tracks come from the sample catalogue; playlists live in memory. Every
 * call needs "Authorization: Bearer <StandIn:CosineApiKey>", else 401. Answers use the
 * {success, data, meta} envelope in snake_case; failures use {success:false, error, message,
 * code, request_id}. Similarity is computed from tempo and shared genres.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StandInServer;

/// <summary>
/// Every route is mapped on one group whose filter checks the bearer key before any handler runs.
/// The handlers share three values captured by MapCosine: the playlist list, the lock that guards
/// it, and the id counter, which counts up from 1 and advances only inside that lock. Playlists
/// therefore last only as long as the app. Each answer is built by Ok or Error, and list answers
/// are cut into pages by Slice before Ok wraps them.
/// </summary>
public static class CosineEndpoints
{
    public const string Prefix = "/cosine/api/v1";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private sealed class Playlist
    {
        public long Id;
        public string PublicId = "";
        public string Name = "";
        public bool IsPublic;
        public List<string> TrackIds = [];
        public DateTimeOffset CreatedAt, UpdatedAt;
    }

    public static void MapCosine(this WebApplication app, Catalogue catalogue, StandInSettings settings)
    {
        var playlists = new List<Playlist>();
        var gate = new Lock();
        long nextId = 1;

        var api = app.MapGroup(Prefix).AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            var key = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..].Trim() : null;
            return StandInSettings.Matches(settings.CosineApiKey, key)
                ? await next(context)
                : Error(401, "unauthorized", "Missing or invalid API key.");
        });

        api.MapGet("/search", (string? q, int? limit, int? page) =>
            string.IsNullOrWhiteSpace(q)
                ? Error(422, "validation_error", "The q parameter is required.")
                : Page(catalogue.Search(q), limit, page, t => TrackJson(t)));

        api.MapGet("/tracks/lookup", (string? url) =>
            string.IsNullOrWhiteSpace(url)
                ? Error(422, "validation_error", "The url parameter is required.")
                : Page(catalogue.Tracks.Where(t => t.VideoId is { Length: > 0 } v && url.Contains(v, StringComparison.Ordinal)), 100, 1, t => TrackJson(t)));

        api.MapGet("/tracks/{id}", (string id) =>
            catalogue.ById(id) is { } track ? Ok(TrackJson(track)) : Error(404, "not_found", "Track not found."));

        api.MapGet("/tracks/{id}/similar", (string id, int? limit, int? page) =>
        {
            if (catalogue.ById(id) is not { } source) return Error(404, "not_found", "Track not found.");
            var ranked = catalogue.Tracks.Where(t => t != source)
                .Select(t => (Track: t, Score: Similarity(source, t)))
                .OrderByDescending(x => x.Score).ToList();
            var (items, meta) = Slice(ranked, limit, page);
            return Ok(new { track = TrackJson(source), similar_tracks = items.Select(x => TrackJson(x.Track, x.Score)) }, meta);
        });

        api.MapGet("/playlists", (int? limit, int? page) =>
        {
            lock (gate) return Page(playlists.ToList(), limit, page, p => PlaylistJson(p, null));
        });

        api.MapPost("/playlists", async (HttpRequest request) =>
        {
            var body = await ReadBody(request);
            if (Text(body, "name") is not { Length: > 0 } name) return Error(422, "validation_error", "The name field is required.");
            var now = DateTimeOffset.UtcNow;
            lock (gate)
            {
                var p = new Playlist
                {
                    Id = nextId++, PublicId = Guid.NewGuid().ToString("N")[..12], Name = name,
                    IsPublic = Bool(body, "is_public") ?? false, CreatedAt = now, UpdatedAt = now,
                };
                playlists.Add(p);
                return Ok(PlaylistJson(p, null), status: 201);
            }
        });

        api.MapGet("/playlists/{id}", (string id) =>
        {
            lock (gate)
                return Find(playlists, id) is { } p ? Ok(PlaylistJson(p, catalogue)) : Error(404, "not_found", "Playlist not found.");
        });

        api.MapDelete("/playlists/{id}", (string id) =>
        {
            lock (gate)
                return Find(playlists, id) is { } p && playlists.Remove(p) ? Ok(null) : Error(404, "not_found", "Playlist not found.");
        });

        api.MapPost("/playlists/{id}/tracks", async (string id, HttpRequest request) =>
        {
            var body = await ReadBody(request);
            var trackId = Text(body, "track_id");
            lock (gate)
            {
                if (Find(playlists, id) is not { } p) return Error(404, "not_found", "Playlist not found.");
                if (trackId is null || catalogue.ById(trackId) is null) return Error(404, "not_found", "Track not found.");
                if (!p.TrackIds.Contains(trackId)) { p.TrackIds.Add(trackId); p.UpdatedAt = DateTimeOffset.UtcNow; }
                return Ok(null);
            }
        });

        api.MapDelete("/playlists/{id}/tracks/{trackId}", (string id, string trackId) =>
        {
            lock (gate)
            {
                if (Find(playlists, id) is not { } p) return Error(404, "not_found", "Playlist not found.");
                if (!p.TrackIds.Remove(trackId)) return Error(404, "not_found", "Track is not in the playlist.");
                p.UpdatedAt = DateTimeOffset.UtcNow;
                return Ok(null);
            }
        });
    }

    /// <summary>Closer tempo scores higher; a shared genre or style doubles the score.</summary>
    private static double Similarity(CatalogueTrack a, CatalogueTrack b)
    {
        var tempo = a.Bpm is { } x && b.Bpm is { } y ? 1 / (1 + Math.Abs(x - y) / 10) : 0.25;
        var tags = (a.Genres ?? []).Concat(a.Styles ?? []).Intersect((b.Genres ?? []).Concat(b.Styles ?? []), StringComparer.OrdinalIgnoreCase);
        return Math.Round(tempo * (tags.Any() ? 1 : 0.5), 3);
    }

    private static Playlist? Find(List<Playlist> playlists, string id) =>
        playlists.FirstOrDefault(p => p.Id.ToString() == id || p.PublicId == id);

    private static object TrackJson(CatalogueTrack t, double? score = null) => new
    {
        id = t.Id, artist = t.Artist, title = t.Title, album = t.Album, label = t.Label,
        bpm = t.Bpm, key = t.Key, duration = t.DurationSeconds, genres = t.Genres,
        video_id = t.VideoId,
        video_uri = t.VideoId is null ? null : "https://www.youtube.com/watch?v=" + t.VideoId,
        score,
    };

    private static object PlaylistJson(Playlist p, Catalogue? withTracks) => new
    {
        id = p.Id, public_id = p.PublicId, name = p.Name, slug = string.Join('-', Catalogue.Words(p.Name)),
        is_public = p.IsPublic, track_count = p.TrackIds.Count,
        tracks = withTracks is null ? null : p.TrackIds.Select(withTracks.ById).OfType<CatalogueTrack>().Select(t => TrackJson(t)).ToList(),
        created_at = p.CreatedAt, updated_at = p.UpdatedAt,
    };

    private static (List<T> Items, object Meta) Slice<T>(List<T> all, int? limit, int? page)
    {
        var size = Math.Clamp(limit ?? 20, 1, 100);
        var current = Math.Max(1, page ?? 1);
        var meta = new { total = all.Count, current_page = current, total_pages = Math.Max(1, (all.Count + size - 1) / size), per_page = size };
        return (all.Skip((current - 1) * size).Take(size).ToList(), meta);
    }

    private static IResult Page<T>(IEnumerable<T> all, int? limit, int? page, Func<T, object> map)
    {
        var (items, meta) = Slice(all.ToList(), limit, page);
        return Ok(items.Select(map), meta);
    }

    private static IResult Ok(object? data, object? meta = null, int status = 200) =>
        Results.Json(new { success = true, data, meta }, Json, statusCode: status);

    private static IResult Error(int status, string error, string message) =>
        Results.Json(new { success = false, error, message, code = error, request_id = Guid.NewGuid().ToString("N") }, Json, statusCode: status);

    private static async Task<JsonElement> ReadBody(HttpRequest request)
    {
        try { return await request.ReadFromJsonAsync<JsonElement>(); }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return default; }
    }

    private static string? Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()!.Trim() : null;

    private static bool? Bool(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean() : null;
}
