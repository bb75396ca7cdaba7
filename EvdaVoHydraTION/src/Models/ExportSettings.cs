namespace EvdaVo.HydraTION.Models;

/// <summary>Ustawienia eksportu.
/// <para><c>CollectionDirectory</c> — katalog kolekcji; <c>KeyFormat</c> — domyślnie "classic";
/// <c>Fields</c> — które pola metadanych zapisywać (podzbiór <see cref="AllFields"/>);
/// <c>CommentParts</c> — części komentarza (podzbiór <see cref="AllCommentParts"/>);
/// <c>GenreIncludesStyles</c> — styl w polu GENRE (domyślnie true);
/// <c>ManagerBaseUrl</c> — baza linku w komentarzu.</para></summary>
public sealed record ExportSettings(
    string? CollectionDirectory = null,
    string KeyFormat = "classic",
    List<string>? Fields = null,
    List<string>? CommentParts = null,
    bool GenreIncludesStyles = true,
    string? ManagerBaseUrl = null)
{
    /// <summary>Kanoniczne identyfikatory pól (kolejność stabilna).</summary>
    public static readonly string[] AllFields =
        ["title", "artist", "album", "genre", "bpm", "key", "label", "year", "rating", "comment", "isrc"];

    /// <summary>Kanoniczne identyfikatory części komentarza (kolejność stabilna).</summary>
    public static readonly string[] AllCommentParts =
        ["kreacje", "setTime", "djingStyle", "strengthEnergy", "tags", "notes"];

    /// <summary>Domyślne ustawienia eksportu (bez katalogu, wszystkie pola i części komentarza).</summary>
    public static ExportSettings Default() => new(
        CollectionDirectory: null,
        KeyFormat: "classic",
        Fields: [.. AllFields],
        CommentParts: [.. AllCommentParts],
        GenreIncludesStyles: true,
        ManagerBaseUrl: null);
}
