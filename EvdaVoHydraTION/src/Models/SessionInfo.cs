namespace EvdaVo.HydraTION.Models;

using System.Text.Json;

/// <summary>
/// Persists information about the last inspected playlist, so the next invocation
/// can offer to reuse it instead of asking for the URL again.
/// </summary>
public sealed record SessionInfo(
    string PlaylistIdOrUrl,
    string? PlaylistName,
    string? PlaylistUrl,
    DateTimeOffset LastRunStartedAtUtc,
    DateTimeOffset? LastRunFinishedAtUtc,
    bool LastRunCancelled,
    int LastRunTrackCount,
    string? PreferPhrases,
    string? RejectPhrases,
    string? PreferQuality,
    string? RejectQuality,
    int Parallelism = 3,
    List<string>? DefaultKreacje = null)
{
    public const string FileName = "session.json";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so hand-edited files with
    /// other casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>Reads the session from disk, returns null if the file does not exist or is corrupt.</summary>
    public static SessionInfo? Read(string sessionDirectory)
    {
        var path = Path.Combine(sessionDirectory, FileName);
        if (!File.Exists(path))
        {
            return null;
        }

        // Only malformed JSON yields null; I/O errors such as a locked file still propagate to the
        // caller.
        try
        {
            var json = File.ReadAllText(path);
            // Deserialize returns null for a file containing the literal "null", matching the
            // missing-file result.
            return JsonSerializer.Deserialize<SessionInfo>(json, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Write(string sessionDirectory)
    {
        // Creates the directory first so the first run, before any session exists, can write
        // without failing.
        Directory.CreateDirectory(sessionDirectory);
        var json = JsonSerializer.Serialize(this, JsonOptions);
        // Overwrites the previous session entirely; nothing of the old file is merged in.
        File.WriteAllText(Path.Combine(sessionDirectory, FileName), json);
    }

    /// <summary>Creates a <see cref="QualityFilter"/> from the stored values.</summary>
    public QualityFilter ToFilter() => QualityFilter.FromOverrides(PreferPhrases, RejectPhrases, PreferQuality, RejectQuality);
}
