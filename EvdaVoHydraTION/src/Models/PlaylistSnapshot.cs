using System.Text.Json;

namespace EvdaVo.HydraTION.Models;

/// <summary>Serializable snapshot of a fetched playlist: <c>playlist.json</c> in a session directory.</summary>
public sealed record PlaylistSnapshotTrack(int Position, string SpotifyId, string Artist, string Title, string Duration);

public sealed record PlaylistSnapshot(
    string PlaylistUrl,
    string PlaylistName,
    DateTimeOffset FetchedAtUtc,
    List<PlaylistSnapshotTrack> Tracks)
{
    public const string FileName = "playlist.json";

    /// <summary>
    /// All snapshot header fields come from the first track, so tracks are assumed to share one
    /// source playlist; an empty list yields empty name and URL.
    /// </summary>
    public static PlaylistSnapshot FromTracks(IReadOnlyList<PlaylistTrack> tracks)
    {
        var first = tracks.FirstOrDefault();

        return new PlaylistSnapshot(
            first?.SourcePlaylistUrl ?? "",
            first?.SourcePlaylistName ?? "",
            DateTimeOffset.UtcNow,
            tracks.Select((t, i) => new PlaylistSnapshotTrack(i + 1, t.SpotifyId, t.PrimaryArtist, t.Title, t.Duration.ToString(@"mm\:ss"))).ToList());
    }

    // Property is PascalCase (C# style); the serializer options match on a case-insensitive property name.
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>Returns null when the file does not exist or its content is malformed.</summary>
    public static PlaylistSnapshot? Read(string sessionDirectory)
    {
        var path = Path.Combine(sessionDirectory, FileName);
        if (!File.Exists(path))
            return null;

        try
        {
            // A file holding only "null" deserializes to null too, so callers must handle null
            // either way.
            return JsonSerializer.Deserialize<PlaylistSnapshot>(File.ReadAllText(path), JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Overwrites any existing snapshot in the directory, creating the directory first if needed.
    /// </summary>
    public void Write(string sessionDirectory)
    {
        Directory.CreateDirectory(sessionDirectory);
        File.WriteAllText(Path.Combine(sessionDirectory, FileName), JsonSerializer.Serialize(this, JsonOptions));
    }
}
