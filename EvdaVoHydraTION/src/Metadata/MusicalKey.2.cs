/*
 * Converts a key written as tonic and mode into its Camelot code. It normalises the tonic's
 * spelling, then looks it up in the major or minor table.
 */
namespace EvdaVo.HydraTION.Metadata;

/// <summary>
/// Zamienia zapis klucza w postaci "tonika tryb" (np. "A minor", "Db major") na notację Camelot.
/// </summary>
public static class MusicalKey
{
    /// <summary>
    /// Needs exactly two space-separated words and a mode starting with "min" or "maj" in any case;
    /// anything else gives null. For example, "C# minor" becomes Db and maps to 12A, while "Am" or
    /// "A-flat major" give null.
    /// </summary>
    public static string? ToCamelot(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        var parts = key.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2) return null;
        var tonic = Enharmonic.TryGetValue(parts[0], out var can) ? can : parts[0];
        bool minor = parts[1].StartsWith("min", StringComparison.OrdinalIgnoreCase);
        bool major = parts[1].StartsWith("maj", StringComparison.OrdinalIgnoreCase);
        if (!minor && !major) return null;
        return (minor ? CamelotMinor : CamelotMajor).TryGetValue(tonic, out var cam) ? cam : null;
    }

    /// <summary>
    /// Rewrites tonics to the spelling each table uses, mostly flats, though Gb becomes F#.
    /// </summary>
    private static readonly Dictionary<string, string> Enharmonic = new(StringComparer.OrdinalIgnoreCase)
    {
        ["C#"] = "Db", ["D#"] = "Eb", ["G#"] = "Ab", ["A#"] = "Bb",
        ["Gb"] = "F#", ["Cb"] = "B", ["Fb"] = "E", ["E#"] = "F", ["B#"] = "C",
    };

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
}
