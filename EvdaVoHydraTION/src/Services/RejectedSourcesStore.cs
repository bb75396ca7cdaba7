/*
 * Keeps a per-session list of rejected track sources as a JSON array in rejected.json. Add and
 * Remove each read the whole file, edit the list in memory and write it back in full. An entry is
 * identified by the triple of track base name (compared case-insensitively), username and remote
 * filename (both compared exactly).
 */
using System.Text.Json;

namespace EvdaVo.HydraTION.Services;

/// <summary>
/// Odrzucone źródło utworu — jeden wpis w rejected.json (<see cref="RejectedSourcesStore"/>).
/// </summary>
public sealed record RejectedSource(
    string TrackBaseName,
    string Username,
    string Filename,
    DateTimeOffset RejectedAtUtc,
    RejectReason? Reason = null)
{
    /// <summary>
    /// Basename źródła zdalnego (bez ścieżki) — w tym samym stylu co
    /// <see cref="RejectedSource.RemoteBaseNameOf"/>, ale liczony od pola obiektu.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string RemoteBaseName => RemoteBaseNameOf(Filename);

    public static string RemoteBaseNameOf(string remotePath)
    {
        // Splits on both backslash and slash and drops empty pieces, so "dir\sub/song.mp3" gives
        // "song.mp3" and a trailing separator is ignored; an empty path or one of only separators
        // falls back to the input itself.
        var segments = remotePath.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        return segments.LastOrDefault() ?? remotePath;
    }
}

/// <summary>
/// Persystencja rejected.json w katalogu sesji.
/// </summary>
public sealed class RejectedSourcesStore(string sessionDirectory)
{
    public const string FileName = "rejected.json";

    private readonly string _path = Path.Combine(sessionDirectory, FileName);

    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public List<RejectedSource> ReadAll()
    {
        if (!File.Exists(_path)) return [];
        try
        {
            // A file holding the JSON literal null deserializes to null and becomes an empty list.
            return JsonSerializer.Deserialize<List<RejectedSource>>(File.ReadAllText(_path), JsonOptions) ?? [];
        }
        catch (JsonException)
        {
            // plik uszkodzony = traktujemy jak pusty
            return [];
        }
    }

    public void Add(RejectedSource source)
    {
        var all = ReadAll();
        // A matching triple already present makes the call a no-op, so the file is not rewritten.
        if (all.Any(r =>
            r.TrackBaseName.Equals(source.TrackBaseName, StringComparison.OrdinalIgnoreCase)
            && r.Username == source.Username
            && r.Filename == source.Filename)) return; // idempotentność
        all.Add(source);
        Save(all);
    }

    public void Remove(string trackBaseName, string username, string filename)
    {
        var all = ReadAll();
        // Writes only when at least one entry was removed, so a missing file is not created here.
        if (all.RemoveAll(r =>
            r.TrackBaseName.Equals(trackBaseName, StringComparison.OrdinalIgnoreCase)
            && r.Username == username
            && r.Filename == filename) > 0)
        {
            Save(all);
        }
    }

    public IReadOnlyList<RejectedSource> ForTrack(string trackBaseName) =>
        ReadAll().Where(r => r.TrackBaseName.Equals(trackBaseName, StringComparison.OrdinalIgnoreCase)).ToList();

    private void Save(List<RejectedSource> all)
    {
        // ReadAll tolerates a missing directory, so the first save has to create it.
        Directory.CreateDirectory(sessionDirectory);
        File.WriteAllText(_path, JsonSerializer.Serialize(all, JsonOptions));
    }
}
