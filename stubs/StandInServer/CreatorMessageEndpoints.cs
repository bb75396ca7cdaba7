/*
 * Stands in for the creator-message endpoint that receives users' messages and the admin error
 * signal: POST /api/creator-message with header X-Dashboard-Secret equal to
 * StandIn:CreatorMessageKey (else 401) and a JSON body {"message","contact"} (message 1 to 2000
 * characters, else 400). Each accepted message is appended to the record folder; GET
 * /api/creator-message, with the same header, lists them.
 */
using System.Text.Json;

namespace StandInServer;

public static class CreatorMessageEndpoints
{
    private const string RecordFile = "creator-messages.jsonl";
    private const int MaxMessageLength = 2000;

    public static void MapCreatorMessage(this WebApplication app, StandInSettings settings, Records records)
    {
        app.MapPost("/api/creator-message", async (HttpRequest request) =>
        {
            if (!StandInSettings.Matches(settings.CreatorMessageKey, request.Headers["X-Dashboard-Secret"].ToString()))
                return Results.Json(new { error = "Access key refused." }, statusCode: StatusCodes.Status401Unauthorized);

            JsonElement body;
            try { body = await request.ReadFromJsonAsync<JsonElement>(); }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                return Results.BadRequest(new { error = "The body is not JSON." });
            }
            var message = Text(body, "message");
            if (string.IsNullOrWhiteSpace(message) || message.Length > MaxMessageLength)
                return Results.BadRequest(new { error = $"message must hold 1 to {MaxMessageLength} characters." });

            records.Append(RecordFile, new { receivedAtUtc = DateTimeOffset.UtcNow, message, contact = Text(body, "contact") });
            return Results.Json(new { ok = true });
        });

        app.MapGet("/api/creator-message", (HttpRequest request) =>
            StandInSettings.Matches(settings.CreatorMessageKey, request.Headers["X-Dashboard-Secret"].ToString())
                ? Results.Json(records.Read(RecordFile))
                : Results.Json(new { error = "Access key refused." }, statusCode: StatusCodes.Status401Unauthorized));
    }

    private static string? Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
}
