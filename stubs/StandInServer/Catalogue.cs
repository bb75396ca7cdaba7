/*
 * The sample catalogue behind the Cosine, MusicBrainz, Discogs and Beatport stand-ins: a JSON list
 * of tracks read once at start. Releases are the distinct album names; their 1-based position is
 * the numeric release id and a name-derived GUID the MusicBrainz one. Text search is by words: a
 * track matches when every word of the query occurs in its artist, title or album.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StandInServer;

public sealed record CatalogueTrack(
    string Id,
    string Artist,
    string Title,
    string? Album = null,
    string? Label = null,
    string? CatalogNumber = null,
    string? ReleaseDate = null,
    string? Country = null,
    int? DurationSeconds = null,
    string? Isrc = null,
    double? Bpm = null,
    string? Key = null,
    List<string>? Genres = null,
    List<string>? Styles = null,
    string? VideoId = null)
{
    public int? Year => ReleaseDate is { Length: >= 4 } d && int.TryParse(d[..4], out var y) ? y : null;
}

public sealed class Catalogue
{
    public IReadOnlyList<CatalogueTrack> Tracks { get; }
    /// <summary>Distinct album names; release number n is Releases[n - 1].</summary>
    public IReadOnlyList<string> Releases { get; }

    private Catalogue(IReadOnlyList<CatalogueTrack> tracks)
    {
        Tracks = tracks;
        Releases = tracks.Where(t => t.Album is not null).Select(t => t.Album!).Distinct().ToList();
    }

    public static Catalogue Load(string path)
    {
        var tracks = JsonSerializer.Deserialize<List<CatalogueTrack>>(File.ReadAllText(path), JsonSerializerOptions.Web)
                     ?? throw new InvalidDataException($"Catalogue {path} holds no track list.");
        return new Catalogue(tracks);
    }

    public CatalogueTrack? ById(string id) => Tracks.FirstOrDefault(t => t.Id == id);

    /// <summary>1-based position, used as the numeric track id.</summary>
    public int NumberOf(CatalogueTrack track) => Tracks.ToList().IndexOf(track) + 1;

    /// <summary>0 when the track has no album.</summary>
    public int ReleaseOf(CatalogueTrack track) => track.Album is null ? 0 : Releases.ToList().IndexOf(track.Album) + 1;

    public List<CatalogueTrack> TracksOfRelease(long n) =>
        n >= 1 && n <= Releases.Count ? Tracks.Where(t => t.Album == Releases[(int)n - 1]).ToList() : [];

    public static string MusicBrainzReleaseId(string album) => StableGuid("release:" + album);

    public string? AlbumOfMusicBrainzRelease(string id) =>
        Releases.FirstOrDefault(a => MusicBrainzReleaseId(a) == id);

    /// <summary>Tracks whose artist, title and album together contain every word of the query.</summary>
    public List<CatalogueTrack> Search(string query)
    {
        var words = Words(query);
        if (words.Length == 0) return [];
        return Tracks.Where(t =>
        {
            var own = Words($"{t.Artist} {t.Title} {t.Album}");
            return words.All(own.Contains);
        }).ToList();
    }

    /// <summary>Lower case, letters and digits only, single spaces, accents removed.</summary>
    public static string Normalize(string? s)
    {
        var plain = new string((s ?? "").Normalize(NormalizationForm.FormD)
            .Where(c => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
            .Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ').ToArray());
        return string.Join(' ', plain.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    public static string[] Words(string? s) => Normalize(s).Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Normalized equality or containment either way; empty text matches nothing.</summary>
    public static bool Loose(string? a, string? b)
    {
        var x = Normalize(a); var y = Normalize(b);
        return x.Length > 0 && y.Length > 0 && (x == y || x.Contains(y) || y.Contains(x));
    }

    public static string Duration(int? seconds) => seconds is { } s ? $"{s / 60}:{s % 60:00}" : "";

    private static string StableGuid(string text) =>
        new Guid(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToString();
}
