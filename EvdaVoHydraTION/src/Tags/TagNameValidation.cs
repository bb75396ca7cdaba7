/*
 * Checks user-supplied names for new tags and definitions, and builds a rejection that says why a
 * name was refused along with details ready for display. Check normalizes the name with
 * TagRules.NormalizeSetTime and then runs its tests in a fixed order: empty, symbols-only, a round
 * trip through AudioTagWriter.Hashtag, and finally reserved comment keys. The first test that
 * fails decides the reason. FirstInvalidNew and FirstInvalidDefinition run Check only on names
 * that are new or renamed, then use Rejection to attach the offending characters or the reserved
 * prefix. DuplicateKey and SafeTagKey fall back to "RAW:" plus the raw name when a name cannot be
 * processed.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using EvdaVo.HydraTION.Export;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Tags;

/// <summary>Powody odrzucenia nazwy tagu / modyfikatora.
/// <c>ReservedPrefix</c> = nazwa zajmuje zastrzeżony prefiks lub imię.</summary>
public enum TagNameProblem { None, Empty, SymbolsOnly, InvalidChars, ReservedPrefix }

/// <summary>Walidacja nowych nazw tagów i definicji.</summary>
public static class TagNameValidation
{
    /// <summary>Kod powodu odrzucenia przekazywany klientowi; dla <c>None</c> pusty.</summary>
    public static string Code(TagNameProblem p) => p switch
    {
        TagNameProblem.Empty => "empty",
        TagNameProblem.SymbolsOnly => "symbols_only",
        TagNameProblem.InvalidChars => "chars",
        TagNameProblem.ReservedPrefix => "reserved_prefix",
        _ => ""
    };

    /// <summary>Prefiksy zastrzeżone — pierwszy segment klucza komentarza, którego nazwa tagu nie może zająć.</summary>
    public static IReadOnlyList<string> SchemaPrefixes { get; } = ["E_", "S_", "R_", "DJT_", "DJS_", "K_"];

    /// <summary>Nazwy strukturalne (E/S + liczby) — jak prefiksy, ale z liczbą przed podkreślnikiem.</summary>
    private static readonly System.Text.RegularExpressions.Regex StrengthEnergy =
        new(@"^[SE]\d+_", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Zastrzeżony prefiks lub imię, do którego pasuje klucz; puste = żaden.</summary>
    public static string ReservedPrefixOf(string commentsKey)
    {
        // SchemaPrefixes are tried first and the match is returned in the list's own casing, so
        // "djt_a" gives "DJT_".
        foreach (var p in SchemaPrefixes)
            if (commentsKey.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return p;
        // styl_/k_ oraz E<n>_/S<n>_ to również formy zastrzeżone
        if (commentsKey.StartsWith("styl_", StringComparison.OrdinalIgnoreCase)) return "styl_";
        if (commentsKey.StartsWith("k_", StringComparison.OrdinalIgnoreCase)) return "k_";
        // The regex needs S or E, one or more digits, then an underscore at the start, so "e12_x"
        // matches "e12_".
        var strEn = StrengthEnergy.Match(commentsKey);
        // Only the first character is uppercased, so "e12_x" gives "E12_" in the same form as the
        // listed prefixes.
        if (strEn.Success) return char.ToUpperInvariant(strEn.Value[0]) + strEn.Value[1..]; // imię „E"/„S": ta sama forma co prefiksy
        // Samodzielne imię tagu ulubionych
        if (string.Equals(commentsKey, "ulubione", StringComparison.OrdinalIgnoreCase)) return "ulubione";
        // An empty result means no reserved form was found, and Rejection stores it as-is.
        return "";
    }

    /// <summary>Lista niedozwolonych znaków nazwy (dozwolone: litery, cyfry, spacja, '-', '_') po normalizacji,
    /// każdy znak raz, najwyżej pięć, potem „…".</summary>
    public static string InvalidCharsOf(string raw)
    {
        string cleaned;
        // If normalization fails, the method returns a single placeholder instead of a character
        // list.
        try { cleaned = TagRules.NormalizeSetTime(raw ?? ""); }
        catch (ArgumentException) { return "�"; } // nazwy nie da się znormalizować
        var shown = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal); // komunikat: dany znak raz
        // Enumerating runes keeps surrogate pairs together, so a character outside the BMP is
        // reported once rather than as two halves.
        foreach (var ru in cleaned.EnumerateRunes())
        {
            // Runes outside the BMP are always flagged because the char-based tests cannot judge
            // them, while any whitespace passes.
            bool ok = ru.IsBmp && (char.IsLetterOrDigit((char)ru.Value) || ru.Value is '-' or '_' || char.IsWhiteSpace((char)ru.Value));
            // Duplicates are removed by display text, so a repeated bad character is listed once,
            // in first-seen order.
            if (!ok && seen.Add(ShownChar(ru))) shown.Add(ShownChar(ru));
        }
        // With seven distinct bad characters, the first five are joined by spaces and " …" is
        // appended.
        return shown.Count <= 5 ? string.Join(" ", shown) : string.Join(" ", shown.Take(5)) + " …";
    }

    /// <summary>Znak do komunikatu: znaki łączące, odstępy, sterujące, formatujące i prywatne jako kod U+XXXX, reszta wprost.</summary>
    public static string ShownChar(System.Text.Rune r) =>
        System.Text.Rune.GetUnicodeCategory(r) is System.Globalization.UnicodeCategory.NonSpacingMark or System.Globalization.UnicodeCategory.EnclosingMark
            or System.Globalization.UnicodeCategory.SpaceSeparator or System.Globalization.UnicodeCategory.LineSeparator
            or System.Globalization.UnicodeCategory.ParagraphSeparator or System.Globalization.UnicodeCategory.Control
            or System.Globalization.UnicodeCategory.Format or System.Globalization.UnicodeCategory.PrivateUse
            ? $"U+{r.Value:X4}" // niewidoczny lub niewyrażalny sam w sobie
            : r.ToString();     // znak widoczny pokazany wprost

    /// <summary>Klucz zastrzeżony: wg CommentsTokens albo zaczynający się od prefiksu z <see cref="SchemaPrefixes"/>.</summary>
    public static bool IsReservedKey(string commentsKey) =>
        CommentsTokens.IsReserved(commentsKey) || SchemaPrefixes.Any(p => commentsKey.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>Czysto symboliczna nazwa: brak jakiejkolwiek litery lub cyfry.</summary>
    public static bool IsSymbolsOnly(string name) => !(name ?? "").Any(char.IsLetterOrDigit);

    /// <summary>Diagnoza nazwy: pusta, symboliczna, z niedozwolonymi znakami, zastrzeżona albo poprawna.</summary>
    public static TagNameProblem Check(string raw)
    {
        // Whitespace-only text counts as empty before normalization is tried.
        if (string.IsNullOrWhiteSpace(raw)) return TagNameProblem.Empty;
        string norm;
        // A name that normalization rejects is reported as bad characters.
        try { norm = TagRules.NormalizeSetTime(raw); }
        catch (ArgumentException) { return TagNameProblem.InvalidChars; }
        // The test runs on the normalized text, so only what survives normalization counts.
        if (IsSymbolsOnly(norm)) return TagNameProblem.SymbolsOnly;
        // The name passes only if Hashtag returns exactly "#" plus the name with spaces turned
        // into underscores; "deep house" must give "#deep_house", and any character Hashtag
        // changes or drops fails the name.
        if (AudioTagWriter.Hashtag(norm) != "#" + norm.Replace(' ', '_')) return TagNameProblem.InvalidChars;
        // This test comes last, so a name that is both badly written and reserved is reported as
        // InvalidChars.
        if (IsReservedKey(CommentsKey.Of(norm))) return TagNameProblem.ReservedPrefix; // uzurpacja klucza/imienia
        return TagNameProblem.None;
    }

    /// <summary>Klucz duplikatu: pusta nazwa = pusty klucz; nazwa, której nie da się znormalizować = "RAW:" + nazwa;
    /// nazwa symboliczna = klucz definicji; reszta = klucz komentarza wielkimi literami.</summary>
    public static string DuplicateKey(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        string cleaned;
        // The "RAW:" prefix keeps fallback keys apart from normal ones.
        try { cleaned = TagRules.NormalizeSetTime(name); }
        catch (ArgumentException) { return "RAW:" + name; }
        // Uppercasing makes "Deep" and "DEEP" collide as duplicates, while symbols-only names use
        // the definition key instead.
        return IsSymbolsOnly(cleaned)
            ? Definition.TagKey(cleaned)
            : CommentsKey.Of(cleaned).ToUpperInvariant();
    }

    /// <summary>Walidacja przyrostowa nowych nazw: pierwsza zła = powód; puste — pominięte; znane — pominięte.</summary>
    public static TagNameRejection FirstInvalidNew(IEnumerable<string> names, IEnumerable<string> known)
    {
        // Known names are reduced to tag keys through SafeTagKey, so one unusable known name
        // cannot stop validation.
        var knownSet = known.Where(k => !string.IsNullOrWhiteSpace(k)).Select(SafeTagKey).ToHashSet(StringComparer.Ordinal);
        foreach (var n in names ?? [])
        {
            // Names are matched to known ones by key rather than raw text, and a known name is
            // never rechecked against the current rules.
            if (string.IsNullOrWhiteSpace(n) || knownSet.Contains(SafeTagKey(n))) continue;
            var p = Check(n);
            // Checking stops at the first failure, leaving later names unchecked; null means every
            // name passed.
            if (p != TagNameProblem.None) return Rejection(n, p);
        }
        return null;
    }

    /// <summary>Walidacja przyrostowa zapisu definicji: sprawdzane są nazwy nowe lub zmienione względem zapisanych.</summary>
    public static TagNameRejection FirstInvalidDefinition(IReadOnlyList<Definition> incoming, IReadOnlyList<Definition> stored)
    {
        var byId = new Dictionary<string, Definition>(StringComparer.Ordinal);
        // When stored Ids repeat, TryAdd keeps the first. The incoming Id is trimmed for the
        // lookup, but stored Ids are not.
        foreach (var sd in stored ?? []) if (!string.IsNullOrWhiteSpace(sd.Id)) byId.TryAdd(sd.Id, sd);
        foreach (var d in incoming ?? [])
        {
            if (d is null || string.IsNullOrWhiteSpace(d.Name)) continue;
            // Istniejący wiersz z niezmienioną nazwą nie jest walidowany wstecz
            if (!string.IsNullOrWhiteSpace(d.Id) && byId.TryGetValue(d.Id.Trim(), out var exist) && Normalized(exist.Name) == Normalized(d.Name)) continue;
            // Reached for new rows, unknown Ids, or renames; a rename that normalizes to the same
            // text is skipped above.
            var p = Check(d.Name);
            if (p != TagNameProblem.None) return Rejection(d.Name, p);
        }
        return null;
    }

    /// <summary>
    /// The rejection carries the normalized name, while the bad characters are worked out from the
    /// raw text and the reserved form only for ReservedPrefix.
    /// </summary>
    private static TagNameRejection Rejection(string raw, TagNameProblem p) => new(
        Normalized(raw), p,
        p == TagNameProblem.InvalidChars ? InvalidCharsOf(raw) : "",
        p == TagNameProblem.ReservedPrefix ? ReservedPrefixOf(CommentsKey.Of(Normalized(raw))) : "");

    /// <summary>
    /// If normalization fails, the raw name is used, and null becomes an empty string.
    /// </summary>
    private static string Normalized(string name)
        { try { return TagRules.NormalizeSetTime(name ?? ""); } catch (ArgumentException) { return name ?? ""; } } // nie da się znormalizować: surowa nazwa

    /// <summary>Nigdy nie rzuca: nazwa, dla której nie da się wyznaczyć klucza, dostaje klucz "RAW:" + surowa nazwa.</summary>
    private static string SafeTagKey(string name)
    {
        // Uses the same "RAW:" form as DuplicateKey, so a name without a tag key still gets a
        // comparable key.
        try { return Definition.TagKey(name); }
        catch (ArgumentException) { return "RAW:" + name; }
    }
}

/// <summary>Diagnoza jednej nazwy z niedozwolonymi znakami i zastrzeżonym prefiksem gotowymi do komunikatu.</summary>
public sealed record TagNameRejection(string Name, TagNameProblem Problem, string BadChars, string Reserved)
{
    /// <summary>Kod powodu dla klienta (<see cref="TagNameValidation.Code"/>).</summary>
    public string Code => TagNameValidation.Code(Problem);
}
