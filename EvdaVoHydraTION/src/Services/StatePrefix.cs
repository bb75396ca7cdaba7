/*
 * Converts between review states and single-letter codes that mark a file name as code__name. A
 * name with no known prefix counts as accepted, and StateOf throws on any other code.
 */
namespace EvdaVo.HydraTION.Services;

/// <summary>Maps review states to file-name prefix codes ("K__", "X__", "Z__") and back.</summary>
public static class StatePrefix
{
    public static readonly IReadOnlyList<string> Codes = ["K", "X", "Z"];

    /// <summary>
    /// The match is ordinal and case-sensitive, and only one prefix is removed: "K__X__a" gives
    /// ("K", "X__a"), while "k__a" keeps its whole name.
    /// </summary>
    public static (string? Code, string BaseName) Split(string nameWithoutExtension)
    {
        foreach (var code in Codes)
            if (nameWithoutExtension.StartsWith(code + "__", StringComparison.Ordinal))
                return (code, nameWithoutExtension[(code.Length + 2)..]);
        return (null, nameWithoutExtension);
    }

    public static string? CodeOf(string? reviewState) => reviewState switch
    {
        "pending" => "K",
        "rejected" => "X",
        "kept_bad" => "Z",
        _ => null,
    };

    public static string StateOf(string? code) => code switch
    {
        "K" => "pending",
        "X" => "rejected",
        "Z" => "kept_bad",
        null or "" => "accepted",
        _ => throw new ArgumentOutOfRangeException(nameof(code), code, null),
    };

    public static string BaseNameOf(string fileNameOrPath) =>
        Split(Path.GetFileNameWithoutExtension(fileNameOrPath)).BaseName;
}
