/*
 * Recognises and produces the short text tags stored on tracks, with no I/O. Scale tags (energy,
 * strength, rating) carry one digit, name tags (set time, DJ set, kreacja) carry free text, and
 * the favourite tag is a fixed marker. Parse accepts either the underscore or the ".." separator
 * and normalises names through Collapse and the per-kind Normalize methods. It also reports
 * whether the raw text differs from what Format would write, so the caller can rewrite the tag.
 * Format only writes the underscore form and throws on values that Parse would reject.
 */
using EvdaVo.HydraTION.I18n;

namespace EvdaVo.HydraTION.Tags;

/// <summary>
/// Reguły cyklu życia tagów Landalor, bez I/O. Jedno źródło prawdy o
/// kształcie nazw.
/// </summary>
public static class TagRules
{
    public const int RuleVersion = 1;

    /// <summary>
    /// Separator w nowym zapisie: podkreślenie.
    /// </summary>
    public const string Separator = "_";

    /// <summary>
    /// Each prefix is followed by Separator and a value; the favourite marker stands alone, with no
    /// separator or value.
    /// </summary>
    public const string EnergyPrefix = "E";
    public const string StrengthPrefix = "S";
    public const string RatePrefix = "R";
    public const string SetTimePrefix = "DJT";
    public const string DjSetPrefix = "DJS";
    public const string KreacjaPrefix = "K";
    public const string Favorite = "<3";

    /// <summary>Znaki niedozwolone w nazwie tagu.</summary>
    private static readonly char[] ForbiddenNameChars = { '/', '*', '(', ')' };

    /// <summary>
    /// These maxima go into the regex character classes as "[1-N]", and Level reads a single
    /// character, so each maximum must stay between 1 and 9.
    /// </summary>
    public const int EnergyMax = 3;
    public const int StrengthMax = 3;
    public const int RateMax = 5;

    /// <summary>
    /// Górny limit długości nazwy.
    /// </summary>
    public const int MaxNameLength = 64;

    /// <summary>
    /// Separatory dopuszczane przy odczycie, od najczęstszego.
    /// </summary>
    public static readonly string[] ReadSeparators = { Separator, ".." };

    /// <summary>
    /// Dopasowanie tagów ignoruje wielkość liter: <c>kreacja 1</c> i
    /// <c>Kreacja 1</c> są tym samym tagiem.
    /// </summary>
    public static StringComparer NameComparer { get; } =
        StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Matches exactly the two entries of ReadSeparators; the dots are escaped so that "." is not
    /// treated as any character.
    /// </summary>
    private const string Sep = "(?:_|\\.\\.)";

    /// <summary>
    /// Anchored with \A and \z rather than ^ and $, so "E_12", "xE_1" and "E_1" followed by a
    /// trailing newline all fail.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex EnergyPattern =
        new($@"\A{EnergyPrefix}{Sep}([1-{EnergyMax}])\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex StrengthPattern =
        new($@"\A{StrengthPrefix}{Sep}([1-{StrengthMax}])\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex RatePattern =
        new($@"\A{RatePrefix}{Sep}([1-{RateMax}])\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Singleline lets the captured name span newlines, so normalisation and IsValidName decide
    /// what is accepted, not the regex.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SetTimePattern =
        new($@"\ADJT{Sep}(.+)\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant |
            System.Text.RegularExpressions.RegexOptions.Singleline);

    private static readonly System.Text.RegularExpressions.Regex DjSetPattern =
        new($@"\ADJS{Sep}(.+)\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant |
            System.Text.RegularExpressions.RegexOptions.Singleline);

    private static readonly System.Text.RegularExpressions.Regex KreacjaPattern =
        new($@"\AK{Sep}(.+)\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant |
            System.Text.RegularExpressions.RegexOptions.Singleline);

    /// <summary>
    /// A scale tag whose value is outside 1..max fails its guard and falls through to the throwing
    /// default arm. Name tags are normalised and then checked, so Format(new KreacjaTag("deep"))
    /// gives "K_DEEP".
    /// </summary>
    public static string Format(LandalorTag tag) => tag switch
    {
        // Guard per rekord: EnergyTag/StrengthTag to rekordy publiczne,
        // mogą wejść z Level spoza 1..N.
        EnergyTag energy when energy.Level is >= 1 and <= EnergyMax
            => $"{EnergyPrefix}{Separator}{energy.Level.ToString(
                System.Globalization.CultureInfo.InvariantCulture)}",
        StrengthTag strength when strength.Level is >= 1 and <= StrengthMax
            => $"{StrengthPrefix}{Separator}{strength.Level.ToString(
                System.Globalization.CultureInfo.InvariantCulture)}",
        RateTag rate when rate.Stars is >= 1 and <= RateMax
            => $"{RatePrefix}{Separator}{rate.Stars.ToString(
                System.Globalization.CultureInfo.InvariantCulture)}",
        SetTimeTag setTime
            => $"{SetTimePrefix}{Separator}{RequireValid(NormalizeSetTime(setTime.Name))}",
        DjSetTag djSet
            => $"{DjSetPrefix}{Separator}{RequireValid(NormalizeDjSet(djSet.Name))}",
        KreacjaTag kreacja
            => $"{KreacjaPrefix}{Separator}{RequireValid(NormalizeKreacja(kreacja.Name))}",
        FavoriteTag => Favorite,
        _ => throw new ArgumentOutOfRangeException(
            nameof(tag), tag, "Wartość poza skalą albo nieznany rodzaj tagu."),
    };

    /// <summary>
    /// Rozpoznaje surowy tag. <c>null</c> dla tego, czego nie potrafi nazwać.
    /// </summary>
    public static ParsedTag? Parse(string? raw)
    {
        // ArgumentException can come from RequireValid inside Format or from string.Normalize, so
        // a bad raw tag yields null instead of an exception.
        try { return ParseCore(raw); }
        // Parse odpowiada null dla tego, czego nie rozpoznaje.
        // Normalize/Format nadal rzucają.
        catch (System.ArgumentException) { return null; }
    }

    private static ParsedTag? ParseCore(string? raw)
    {
        if (raw is null) { return null; }
        // The favourite marker is compared exactly, and its second ParsedTag argument is always
        // false because it has only one spelling.
        if (raw == Favorite)
        {
            return new ParsedTag(FavoriteTag.Instance, false);
        }
        // The patterns are tried in a fixed order and the first match wins. Their prefixes are
        // anchored, so "DJT_x" cannot match the K or DJS patterns.
        if (Level(EnergyPattern, raw) is { } energy) { return Parsed(new EnergyTag(energy), raw); }
        if (Level(StrengthPattern, raw) is { } strength) { return Parsed(new StrengthTag(strength), raw); }
        if (Level(RatePattern, raw) is { } rate) { return Parsed(new RateTag(rate), raw); }
        if (Name(SetTimePattern, raw, NormalizeSetTime) is { } setTime) { return Parsed(new SetTimeTag(setTime), raw); }
        if (Name(DjSetPattern, raw, NormalizeDjSet) is { } djSet) { return Parsed(new DjSetTag(djSet), raw); }
        if (Name(KreacjaPattern, raw, NormalizeKreacja) is { } kreacja) { return Parsed(new KreacjaTag(kreacja), raw); }
        return null;
    }

    /// <summary>
    /// The second argument is true when the canonical text differs from the input. For example
    /// "E..2" formats to "E_2", so it is true; "k_deep" formats to "K_DEEP", so it is also true.
    /// </summary>
    private static ParsedTag Parsed(LandalorTag tag, string raw) =>
        new(tag, Format(tag) != raw);

    private static int? Level(System.Text.RegularExpressions.Regex pattern, string raw)
    {
        System.Text.RegularExpressions.Match? match = pattern.Match(raw);
        if (match is null || !match.Success) { return null; }
        // The pattern allows only one digit from 1 to the maximum, so subtracting '0' gives that
        // digit's value, e.g. '3' - '0' = 3.
        return match.Groups[1].Value[0] - '0';
    }

    private static string? Name(
        System.Text.RegularExpressions.Regex pattern, string raw,
        System.Func<string, string> normalize)
    {
        System.Text.RegularExpressions.Match? match = pattern.Match(raw);
        if (match is null || !match.Success) { return null; }
        string name = match.Groups[1].Value;  // separator nie należy do nazwy
        // A name that is empty or starts with whitespace right after the separator is rejected
        // outright instead of being trimmed, so "K_ deep" gives null.
        if (name.Length == 0 || char.IsWhiteSpace(name[0]))
        {
            return null;
        }
        // These checks come before normalize because string.Normalize throws on malformed UTF-16.
        if (HasLoneSurrogate(name) || HasNoncharacter(name)) { return null; }
        string normalized = normalize(name);
        // Co wolno wpisać, wolno też dostać z odczytu.
        return IsValidName(normalized) ? normalized : null;
    }

    /// <summary>
    /// Applies NFC, trims the ends, and turns every run of whitespace (tabs and newlines included)
    /// into one space, so "  Deep\t\tHouse " becomes "Deep House".
    /// </summary>
    private static string Collapse(string value)
    {
        string value2 = value.Normalize(System.Text.NormalizationForm.FormC).Trim();
        var builder = new System.Text.StringBuilder(value2.Length);
        bool gap = false;
        foreach (char ch in value2)
        {
            if (char.IsWhiteSpace(ch)) { gap = true; continue; }
            if (gap) { builder.Append(' '); gap = false; }
            builder.Append(ch);
        }
        return builder.ToString();
    }

    /// <summary>
    /// WIELKIE LITERY — jedna forma kanoniczna równa się jednemu wpisowi w słowniku.
    /// </summary>
    public static string NormalizeKreacja(string name)
    {
        // Because of this, "kreacja 1" and "KREACJA 1" format to the same tag.
        return Collapse(name).ToUpperInvariant();
    }

    /// <summary>
    /// Upper-cases the first character and every character that follows a space, and leaves the
    /// rest untouched: "deep hOUSE" becomes "Deep HOUSE".
    /// </summary>
    public static string NormalizeDjSet(string name)
    {
        var chars = Collapse(name).ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            if (i == 0 || chars[i - 1] == ' ')
            {
                chars[i] = char.ToUpperInvariant(chars[i]);
            }
        }
        return new string(chars);
    }

    /// <summary>
    /// Set-time names keep their case; only whitespace and the Unicode normal form change.
    /// </summary>
    public static string NormalizeSetTime(string name) => Collapse(name);

    /// <summary>
    /// The surrogate and noncharacter checks run before Collapse, which normalises and could throw.
    /// Requiring name == Collapse(name) means the name must already be in NFC, trimmed and
    /// single-spaced. The length limit counts UTF-16 chars, not characters as seen on screen.
    /// </summary>
    public static bool IsValidName(string? name) =>
        !string.IsNullOrEmpty(name)
        && !HasLoneSurrogate(name)
        && !HasNoncharacter(name)
        && name.Length <= MaxNameLength
        && name == Collapse(name)
        && name.IndexOfAny(ForbiddenNameChars) < 0
        // Znaki sterujące i formatujące są niewidoczne w nazwie.
        && !name.Any(c => char.IsControl(c)
                          || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format);

    private static bool HasLoneSurrogate(string value)
    {
        for (int i = 0; i < value.Length; i++)
        {
            // A valid high/low pair is skipped as one unit, so only an unpaired surrogate half
            // makes this return true.
            bool pairHigh = char.IsHighSurrogate(value[i]) && i + 1 < value.Length
                             && char.IsLowSurrogate(value[i + 1]);
            if (pairHigh) { i++; continue; }
            if (char.IsSurrogate(value[i])) { return true; }
        }
        return false;
    }

    private static bool HasNoncharacter(string value)
    {
        for (int i = 0; i < value.Length; i++)
        {
            int cp = value[i];
            if (char.IsHighSurrogate(value[i]) && i + 1 < value.Length
                && char.IsLowSurrogate(value[i + 1]))
            {
                // Pairs are combined into one code point so that supplementary noncharacters such
                // as U+1FFFF are tested as well.
                cp = char.ConvertToUtf32(value[i], value[++i]);
            }
            // Rejects U+FDD0..U+FDEF and every code point ending in FFFE or FFFF. For example,
            // 0x1FFFF & 0xFFFE is 0xFFFE, and so is 0xFFFF & 0xFFFE.
            if ((cp >= 0xFDD0 && cp <= 0xFDEF) || (cp & 0xFFFE) == 0xFFFE) { return true; }
        }
        return false;
    }

    /// <summary>
    /// Throws an ArgumentException built by DomainError with the offending name; Parse turns that
    /// into null.
    /// </summary>
    private static string RequireValid(string name)
    {
        if (!IsValidName(name))
        {
            throw DomainError.Of<System.ArgumentException>(
                m => new System.ArgumentException(m, nameof(name)),
                "msg.err.tag_name_invalid", ("name", name));
        }
        return name;
    }
}
