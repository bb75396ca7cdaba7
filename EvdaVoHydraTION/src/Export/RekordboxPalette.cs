/*
 * The eight track colours of the DJ software, as #rrggbb values the settings store, and the
 * conversion of a stored #rrggbb colour into the "0xRRGGBB" form its XML collection file uses.
 * A colour that is not a #rrggbb value has no XML form.
 */
using System.Text.RegularExpressions;

namespace EvdaVo.HydraTION.Export;

public static class RekordboxPalette
{
    public sealed record Colour(string Hex);

    public static readonly Colour Pink = new("#ff007f");
    public static readonly Colour Red = new("#ff0000");
    public static readonly Colour Orange = new("#ffa500");
    public static readonly Colour Yellow = new("#ffff00");
    public static readonly Colour Green = new("#00ff00");
    public static readonly Colour Aqua = new("#25fde9");
    public static readonly Colour Blue = new("#0000ff");
    public static readonly Colour Purple = new("#660099");

    public static string? XmlColour(string? hex)
        => hex is not null && Regex.IsMatch(hex.Trim(), "^#[0-9A-Fa-f]{6}$")
            ? "0x" + hex.Trim()[1..].ToUpperInvariant()
            : null;
}
