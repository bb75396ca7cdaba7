/*
 * Converts a key name such as "B minor" into its Camelot code using in-memory tables. The note is
 * first mapped to the spelling the tables use, then the mode word chooses the minor or major
 * table. Input it cannot parse gives null.
 */
namespace EvdaVo.HydraTION.Metadata;

/// <summary>
/// Conversión de notación tonal: Spotify y Essentia dan "C# major"/"B minor"; DJs y Rekordbox
/// usamos Camelot ("9B"/"10A"). El conjunto vive aquí, sin servicio de red, porque hacerlo a
/// mano por registro es la fuente clásica de 7A vs 8B que corrompe sesiones enteras.
/// </summary>
public static class MusicalKey
{
    /// <summary>
    /// Maps alternative spellings onto those used as table keys, e.g. "C#" to "Db" and "Gb" to
    /// "F#"; notes already in table spelling pass through unchanged.
    /// </summary>
    private static readonly Dictionary<string, string> Enharmonic = new(StringComparer.OrdinalIgnoreCase)
    {
        ["C#"] = "Db", ["D#"] = "Eb", ["G#"] = "Ab", ["A#"] = "Bb",
        ["Gb"] = "F#", ["Cb"] = "B", ["Fb"] = "E", ["E#"] = "F", ["B#"] = "C",
    };

    /// <summary>Tabla Camelot clásica (Mixed In Key) sobre notación americana.</summary>
    private static readonly Dictionary<string, string> CamelotMajor = new(StringComparer.OrdinalIgnoreCase)
    {
        ["C"] = "8B", ["Db"] = "3B", ["D"] = "10B", ["Eb"] = "5B", ["E"] = "12B", ["F"] = "7B",
        ["F#"] = "2B", ["G"] = "9B", ["Ab"] = "4B", ["A"] = "11B", ["Bb"] = "6B", ["B"] = "1B",
    };

    private static readonly Dictionary<string, string> CamelotMinor = new(StringComparer.OrdinalIgnoreCase)
    {
        ["C"] = "5A", ["Db"] = "12A", ["D"] = "7A", ["Eb"] = "2A", ["E"] = "9A", ["F"] = "4A",
        ["F#"] = "11A", ["G"] = "6A", ["Ab"] = "1A", ["A"] = "8A", ["Bb"] = "3A", ["B"] = "10A",
    };

    /// <summary>"B minor" → "10A". Tolera formatos variados: "B Minor", "B min".</summary>
    public static string? ToCamelot(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;

        var parts = key.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Exactly two words are required: "Bb minor" parses, while "Bbm" or "B flat minor" return
        // null.
        if (parts.Length != 2) return null;

        var note = Enharmonic.TryGetValue(parts[0], out var sharp) ? sharp : parts[0];
        var minor = parts[1].StartsWith("min", StringComparison.OrdinalIgnoreCase);
        var major = parts[1].StartsWith("maj", StringComparison.OrdinalIgnoreCase);

        // Prefix checks accept "minor", "Min" or "maj"; a mode word matching neither gives null.
        // Trace: "C# major" → "Db" → major table → "3B".
        return (minor ? CamelotMinor : major ? CamelotMajor : null)?.GetValueOrDefault(note);
    }
}
