/*
 * Reads and fills the trackId property of the .metadata.json files in one directory. Highest
 * returns the largest stored id. Mirror adds ids that FolderNumbers finds for files lacking one,
 * looking up by spotifyTrackId and by the name key of the file name. Both skip files that cannot
 * be read or parsed, and a missing directory yields no files.
 */
namespace EvdaVo.HydraTION.Data;

using System.Text.Json;
using System.Text.Json.Nodes;
using EvdaVo.HydraTION.Services;

/// <summary>
/// Pliki <c>.metadata.json</c> obok pobranych plików niosą id utworu (<c>trackId</c>).
/// </summary>
internal static class IdentitySidecars
{
    const string Property = "trackId";

    static readonly JsonSerializerOptions Indented = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Najwyższe zapisane id; 0, gdy żaden plik go nie ma.</summary>
    // Nieczytelne pliki liczą się jako 0 i nie przerywają procesu.
    public static long Highest(string directory)
        => Sidecars(directory).Select(path => Load(path) is { } json && Number(json) is { } value ? value : 0L).DefaultIfEmpty(0L).Max();

    /// <summary>Uzupełnia brakujące id utworu. Istniejące id w pliku ma pierwszeństwo.</summary>
    public static void Mirror(string directory, FolderNumbers numbers)
    {
        foreach (var path in Sidecars(directory))
        {
            // Strips the suffix, so "Song.mp3.metadata.json" gives the key "Song.mp3".
            var key = Path.GetFileName(path)[..^".metadata.json".Length];
            // Any trackId already present, even one that is not a number, leaves the file
            // untouched; a JSON null counts as absent.
            if (Load(path) is not { } json || json[Property] is not null) continue;
            string? id = json["spotifyTrackId"] is JsonValue idValue && idValue.TryGetValue<string>(out var spotifyId) ? spotifyId : null;
            if (numbers.Find(id, [FolderNumbers.NameKey(key)]) is not { } value) continue;
            json[Property] = value;
            try { AtomicFile.WriteText(path, json.ToJsonString(Indented)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* następny reconcile */ }
        }
    }

    // Brak katalogu — pusty wynik.
    static IEnumerable<string> Sidecars(string directory)
        => Directory.Exists(directory) ? Directory.EnumerateFiles(directory, "*.metadata.json") : [];

    /// <summary>
    /// Only a value readable as a long counts, so a string "12" gives null and Highest scores that
    /// file as 0.
    /// </summary>
    static long? Number(JsonObject json)
        => json[Property] is JsonValue value && value.TryGetValue<long>(out var id) ? id : null;

    static JsonObject? Load(string path)
    {
        // Returns null on IO or access errors, invalid JSON, or a root that is not an object.
        try { return JsonNode.Parse(File.ReadAllText(path)) as JsonObject; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
}
