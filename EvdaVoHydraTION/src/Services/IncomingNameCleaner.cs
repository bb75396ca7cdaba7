/*
 * Turns artist and title strings received from peers into length-bounded names in two passes. The
 * first pass drops tag-block runes and format characters other than ZWNJ/ZWJ, and turns control
 * runes and line or paragraph separators into spaces. The second pass normalizes to NFC and walks
 * the text grapheme by grapheme, cutting each to its base plus four combining marks and appending
 * until the UTF-8 byte budget runs out. CleanTrack shares one 180-byte budget between artist,
 * separator and title.
 */
using System.Globalization;
using System.Text;

namespace EvdaVo.HydraTION.Services;

/// <summary>
/// Oczyszcza metadane z peerów obcych przed użyciem jako nazwa pliku: ukryte znaki ze
/// spamerskich ogłoszeń ucinały nazwy w klientach Windows razem z rozszerzeniem, a ich bajty
/// psuły porównania w bazie.
/// </summary>
public static class IncomingNameCleaner
{
    /// <summary>
    /// Budget for artist, separator and title together, counted in UTF-8 bytes by CleanTrack.
    /// </summary>
    public const int MaxNameBytes = 180;
    public const int MaxArtistBytes = 80;
    public const string TrackSeparator = " - ";
    /// <summary>
    /// Najwięcej znaków łączących na jedną grafemę; legalne akcenty to jeden-dwa.
    /// </summary>
    public const int MaxCombiningMarksPerElement = 4;

    private static bool IsRemoved(Rune r) =>
        r.Value is >= 0xE0000 and <= 0xE007F // unicode tags, ukryte tytuły AI-spam
        || Rune.GetUnicodeCategory(r) == UnicodeCategory.Format // bidi, spacje, BOM, miękki łącznik
           && r.Value is not (0x200C or 0x200D); // zwykłe ZWNJ/ZWJ są legalne w scriptach (arabski)

    public static string Clean(string? value, int maxBytes = int.MaxValue)
    {
        // Null and empty input both give an empty string, so callers never receive null.
        if (string.IsNullOrEmpty(value)) return "";

        var sb = new StringBuilder(value.Length);
        foreach (var r in value.EnumerateRunes())
        {
            if (IsRemoved(r)) continue;
            // znaki sterowe oraz separatory wiersza i akapitu spłaszczane do spacji
            sb.Append(Rune.IsControl(r) || r.Value is 0x2028 or 0x2029 ? " " : r.ToString());
        }

        // NFC is applied before grapheme splitting, so a base letter plus an accent that composes
        // becomes one precomposed character, e.g. e + U+0301 becomes é at 2 UTF-8 bytes instead of
        // 3.
        var nfc = sb.ToString().Normalize(NormalizationForm.FormC);
        var elements = StringInfo.GetTextElementEnumerator(nfc);
        var result = new StringBuilder(nfc.Length);
        var bytes = 0;
        while (elements.MoveNext())
        {
            // ścinanie po całych grafemach, żeby nie rozciąć znaku ani akcentu
            var element = LimitCombiningMarks((string)elements.Current);
            var size = Encoding.UTF8.GetByteCount(element);
            // The loop stops at the first grapheme that does not fit rather than skipping it, so
            // no later, shorter grapheme is appended after a gap; a budget of 0 or less yields an
            // empty string.
            if (bytes + size > maxBytes) break;
            bytes += size;
            result.Append(element);
        }

        // Trimming runs after the byte cut, so the result can be shorter than the budget, e.g.
        // "Album. . " becomes "Album".
        return result.ToString().Trim().TrimEnd('.', ' ');
    }

    /// <summary>
    /// Zostawia bazę grafemy i co najwyżej <see cref="MaxCombiningMarksPerElement"/> kolejnych
    /// znaków łączących.
    /// </summary>
    private static string LimitCombiningMarks(string element)
    {
        // A grapheme of at most five UTF-16 units cannot hold more than four marks after its base,
        // so it is returned unchanged without enumerating runes.
        if (element.Length <= MaxCombiningMarksPerElement + 1) return element;

        var sb = new StringBuilder(element.Length);
        var marks = 0;
        var first = true;
        foreach (var r in element.EnumerateRunes())
        {
            var isMark = Rune.GetUnicodeCategory(r) is UnicodeCategory.NonSpacingMark
                or UnicodeCategory.SpacingCombiningMark
                or UnicodeCategory.EnclosingMark;
            // The first rune is always kept, even when it is itself a mark; only later marks are
            // counted, so a base with six accents keeps the base and its first four.
            if (!first && isMark && ++marks > MaxCombiningMarksPerElement) continue;
            first = false;
            sb.Append(r.ToString());
        }

        return sb.ToString();
    }

    /// <summary>
    /// Czyści wykonawcę i tytuł tak, by razem z separatorem zmieściły się w <see cref="MaxNameBytes"/>.
    /// </summary>
    public static (string, string) CleanTrack(string? artist, string? title)
    {
        var cleanArtist = Clean(artist, MaxArtistBytes);
        // Separator bytes are reserved only when an artist survives cleaning; with an empty artist
        // the title gets the full 180 bytes.
        var separatorBytes = cleanArtist.Length > 0 ? Encoding.UTF8.GetByteCount(TrackSeparator) : 0;
        // E.g. an artist cleaned to 80 bytes leaves 180 - 80 - 3 = 97 bytes for the title.
        var titleBytes = MaxNameBytes - Encoding.UTF8.GetByteCount(cleanArtist) - separatorBytes;
        return (cleanArtist, Clean(title, titleBytes));
    }
}
