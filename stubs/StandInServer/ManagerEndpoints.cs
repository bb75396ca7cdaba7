/*
 * Stands in for the manager backend's import API. GET /api/import/backend-root names the folder
 * given by StandIn:ManagerRoot as {"rootHint"} (409 when none is set: no local backend). POST
 * /api/import takes a track description whose storageKey names a file already copied under that
 * folder, records the request as received and answers {"trackId","created"}; the same content
 * hash again gives the earlier id with created false. GET /api/import lists what was received.
 */
using System.Text.Json;

namespace StandInServer;

public static class ManagerEndpoints
{
    private const string RecordFile = "manager-imports.jsonl";

    public static void MapManager(this WebApplication app, StandInSettings settings, Records records)
    {
        var byHash = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var gate = new Lock();
        // Imports recorded by an earlier run keep their ids.
        foreach (var entry in records.Read(RecordFile))
            if (Text(entry.GetProperty("request"), "contentHashHex") is { } known)
                byHash.TryAdd(known, entry.GetProperty("trackId").GetInt64());

        app.MapGet("/api/import/backend-root", () =>
        {
            if (settings.ManagerRoot is null)
                return Results.Json(new { error = "No local file-drop backend is configured." }, statusCode: StatusCodes.Status409Conflict);
            Directory.CreateDirectory(settings.ManagerRoot);
            return Results.Json(new { rootHint = Path.GetFullPath(settings.ManagerRoot) });
        });

        app.MapPost("/api/import", async (HttpRequest request) =>
        {
            JsonElement body;
            try { body = await request.ReadFromJsonAsync<JsonElement>(); }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                return Results.BadRequest(new { error = "The body is not JSON." });
            }
            if (settings.ManagerRoot is null)
                return Results.Json(new { error = "No local file-drop backend is configured." }, statusCode: StatusCodes.Status409Conflict);

            var title = Text(body, "title");
            var hash = Text(body, "contentHashHex");
            var storageKey = Text(body, "storageKey");
            if (title is null || hash is null || storageKey is null)
                return Results.BadRequest(new { error = "title, contentHashHex and storageKey are required." });

            // The storage key is relative to the backend root and must name a file inside it.
            var root = Path.GetFullPath(settings.ManagerRoot);
            var file = Path.GetFullPath(Path.Combine(root, storageKey));
            if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
                return Results.BadRequest(new { error = $"No file at storage key '{storageKey}'." });

            long trackId;
            bool created;
            lock (gate)
            {
                created = !byHash.TryGetValue(hash, out trackId);
                if (created) byHash[hash] = trackId = byHash.Count == 0 ? 1 : byHash.Values.Max() + 1;
                records.Append(RecordFile, new { receivedAtUtc = DateTimeOffset.UtcNow, trackId, created, request = body });
            }
            return Results.Json(new { trackId, created });
        });

        app.MapGet("/api/import", () => Results.Json(records.Read(RecordFile)));
    }

    private static string? Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;
}
