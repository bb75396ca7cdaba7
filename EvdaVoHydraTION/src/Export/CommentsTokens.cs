/*
 * Builds the text of each comment token as #key| with a kind-specific prefix. Also decides which
 * keys a tag may not use, because they would read as another kind of token. Strength and energy
 * numbers are written with the invariant culture, so the digits never depend on the machine
 * locale.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace EvdaVo.HydraTION.Export;

/// <summary>
/// Tokeny komentarza w formacie <c>#key|</c>: tag, styl (<c>styl_</c>), kreacja (<c>k_</c>),
/// siła/energia (<c>S</c>/<c>E</c> + cyfra) i ulubione.
/// </summary>
public static class CommentsTokens
{
    /// <summary>Prefiks tokena stylu.</summary>
    public const string StylePrefix = "styl_";

    /// <summary>Prefiks tokena kreacji.</summary>
    public const string KreacjaPrefix = "k_";

    /// <summary>Token ulubionych.</summary>
    public const string Favorite = "ulubione";

    /// <summary>
    /// Klucz zarezerwowany (bez rozróżnienia wielkości liter): <c>ulubione</c>, prefiksy
    /// <see cref="StylePrefix"/> i <see cref="KreacjaPrefix"/> oraz siła/energia
    /// (<c>S</c>/<c>E</c> + cyfry + <c>_</c>).
    /// </summary>
    public static bool IsReserved(string key) =>
        key.Equals(Favorite, StringComparison.OrdinalIgnoreCase) ||
        key.StartsWith(StylePrefix, StringComparison.OrdinalIgnoreCase) ||
        key.StartsWith(KreacjaPrefix, StringComparison.OrdinalIgnoreCase) ||
        StrengthEnergy.IsMatch(key);

    /// <summary>
    /// Matches S or E, one or more digits and an underscore at the start, in any case, so
    /// "s5_house" and "E12_x" are reserved. Without this, a tag key such as "S5_house" would yield
    /// "#S5_house|", the same text as Strength(5, "house"). Keys that merely start with S or E,
    /// like "soul", are not reserved, because a digit and an underscore must follow.
    /// </summary>
    private static readonly Regex StrengthEnergy = new(@"^[SE]\d+_",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Token tagu, klucz od <see cref="CommentsKey.Of"/>.</summary>
    public static string Tag(string key) => "#" + key + "|";

    /// <summary>Token stylu: <c>#styl_{styleKey}|</c>.</summary>
    public static string Style(string styleKey) => "#" + StylePrefix + styleKey + "|";

    /// <summary>Token energii stylu: <c>#E{n}_{styleKey}|</c>, bez walidacji <paramref name="n"/>.</summary>
    public static string Energy(int n, string styleKey) =>
        "#E" + n.ToString(CultureInfo.InvariantCulture) + "_" + styleKey + "|";

    /// <summary>Token siły stylu: <c>#S{n}_{styleKey}|</c>, bez walidacji <paramref name="n"/>.</summary>
    public static string Strength(int n, string styleKey) =>
        "#S" + n.ToString(CultureInfo.InvariantCulture) + "_" + styleKey + "|";

    /// <summary>Token kreacji: <c>#k_{key}|</c>.</summary>
    public static string Kreacja(string key) => "#" + KreacjaPrefix + key + "|";

    /// <summary>Token ulubione (<see cref="Favorite"/>).</summary>
    public static string FavoriteToken => "#" + Favorite + "|";
}
