/*
 * Turns a display name into the ASCII key used inside comment tokens. AsciiFold strips diacritics
 * by decomposing to NFD, dropping combining marks and mapping letters that do not decompose
 * through a fixed table. Of applies the folding to the hashtag form of the name and cuts its
 * leading character.
 */
using System.Text;

namespace EvdaVo.HydraTION.Export;

/// <summary>
/// Klucz jednego kawałka komentarza (token tagu/kreacji/stylu): skrót nazwy złożony do ASCII.
/// </summary>
public static class CommentsKey
{
    // Znaki łacińskie bez rozłożenia przez NFD (osobne litery, nie akcent na znaku podstawowym):
    // sam NormalizationForm.FormD ich nie rusza, więc są składane tu jawnie na znak bazowy.
    private static readonly Dictionary<char, string> Explicit = new()
    {
        ['ł'] = "l", ['Ł'] = "L", ['ø'] = "o", ['Ø'] = "O", ['ß'] = "ss",
        ['æ'] = "ae", ['Æ'] = "AE", ['đ'] = "d", ['Đ'] = "D",
    };

    /// <summary>
    /// Składanie do ASCII: rozłożenie NFD z pominięciem znaków łączących (akcenty/diakrytyki)
    /// oraz jawna mapa <see cref="Explicit"/> dla liter, których NFD nie rozkłada (np. <c>ł</c>).
    /// </summary>
    public static string AsciiFold(string value)
    {
        var sb = new StringBuilder(value.Length);
        // Example: "Łódź" decomposes to Ł, o, combining acute, d, z, combining acute; the marks
        // are skipped and Ł maps to L, giving "Lodz".
        foreach (char c in value.Normalize(NormalizationForm.FormD))
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            sb.Append(Explicit.TryGetValue(c, out string? folded) ? folded : c);
        }
        // Recomposing to NFC puts whatever remains of the decomposed text back into composed form.
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Klucz do tokena bez prefiksu: <see cref="AudioTagWriter.Hashtag"/> + składanie do ASCII,
    /// minus pierwszy znak (<c>#</c>).
    /// </summary>
    public static string Of(string name) => AsciiFold(AudioTagWriter.Hashtag(name)).Substring(1);
}
