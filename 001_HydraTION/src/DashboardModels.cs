using System.Text.Json;

// Empfangs-Kontrakte der Dashboard-Endpunkte.
internal sealed record PlaylistResolveBody(string PlaylistUrl);
/// <summary>
/// NewValue and Diff stay raw JSON, so any value shape is accepted.
/// </summary>
internal sealed record SessionEditBody(
    string Field, JsonElement NewValue, JsonElement Diff);
