/*
 * Describes one rating field whose value fell outside 1 to Max for a style, optionally tagged with
 * its file, and renders it as a one-line warning.
 */
namespace EvdaVo.HydraTION.Models;

/// <summary>Ostrzeżenie walidacji listy skal — dokumentacja §4.2.</summary>
public sealed record ScaleWarning(string Style, string Field, int Value, int Max, string? File = null)
{
    /// <summary>Nazwa pola „strength”.</summary>
    public const string Strength = "strength";

    /// <summary>Nazwa pola „energy”.</summary>
    public const string Energy = "energy";

    /// <summary>Nazwa pola „rate”.</summary>
    public const string Rate = "rate";

    /// <summary>
    /// With File null the prefix disappears and the message starts with the style.
    /// </summary>
    public override string ToString()
        => $"{(File == null ? "" : File + ": ")}{Style}: {Field}={Value} poza zakresem 1–{Max}, pole bez zmiany";
}
