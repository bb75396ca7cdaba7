/*
 * Offers two independent filters for search text. One strips accents by swapping letters that
 * Unicode cannot decompose, decomposing, dropping nonspacing marks and recomposing. The other
 * keeps only letters, digits and whitespace. Neither calls the other, so callers choose the order.
 */
namespace EvdaVo.HydraTION.Services;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>
/// Normalization of a string before it is used as a search query on Soulseek:
/// removal of diacritics and of special characters.
/// </summary>
public static class QueryNormalization
{
    /// <summary>
    /// Letters with no decomposition mapping. <see cref="NormalizationForm.FormD"/>
    /// — which <see cref="RemoveDiacritics"/> relies on — splits most accented letters into a base
    /// letter plus a combining mark, but a letter with a stroke — Polish <c>ł</c>/<c>Ł</c>, Norwegian
    /// <c>ø</c>/<c>Ø</c>, Croatian <c>đ</c>/<c>Đ</c> — has no such decomposition and passes through
    /// unchanged. Swapping it for its base letter first lets the combining-mark strip do the rest.
    /// </summary>
    private static readonly Dictionary<char, char> NonDecomposableLetters = new()
    {
        ['ł'] = 'l', ['Ł'] = 'L',
        ['ø'] = 'o', ['Ø'] = 'O',
        ['đ'] = 'd', ['Đ'] = 'D',
    };

    /// <summary>
    /// Removes diacritics (Polish <c>ą ć ę ł ń ó ś ź ż</c>, Romanian <c>ă â î ș ț</c> and the
    /// like). Uses Unicode decomposition (<see cref="NormalizationForm.FormD"/>) — combining marks
    /// are removed by consulting <see cref="char.GetUnicodeCategory(char)"/>.
    ///
    /// <para>Letters without a decomposition mapping — <c>ł</c>/<c>Ł</c>, <c>ø</c>/<c>Ø</c>,
    /// <c>đ</c>/<c>Đ</c> — are mapped to their base letter first; left alone, FormD passes
    /// them through unchanged.</para>
    ///
    /// <para>Example: <c>Kaszëbë</c> → <c>Kaszebe</c>; <c>Córąż</c> → <c>Coraz</c>;
    /// <c>Kałasznikow</c> → <c>Kalasznikow</c>; <c>Jarząbek</c> → <c>Jarzabek</c>.</para>
    /// </summary>
    public static string RemoveDiacritics(string query)
    {
        // First pass: only letters from the table are replaced and everything else is copied, so
        // Kałasznikow already becomes Kalasznikow here.
        var stripped = new StringBuilder(query.Length);
        foreach (var character in query)
        {
            stripped.Append(
                NonDecomposableLetters.TryGetValue(character, out var ascii)
                    ? ascii
                    : character);
        }

        // FormD splits composed letters; for example, ą becomes a followed by a combining ogonek.
        var decomposed = stripped.ToString().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var character in decomposed)
        {
            // Only NonSpacingMark is dropped, so spacing and enclosing marks survive.
            if (char.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(character);
            }
        }

        // FormC recomposes whatever sequences remain, so the result is in composed form.
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Removes all characters that are neither a letter nor a digit nor whitespace —
    /// punctuation, hyphen, apostrophe, etc. Whitespace is kept as-is (double spaces and
    /// tabs are not collapsed).
    ///
    /// <para>Example: <c>Dim Zou-</c> → <c>Dim Zou</c>;
    /// <c>Sigur Rós/Ólsen</c> → <c>Sigur RósÓlsen</c>.</para>
    /// </summary>
    public static string RemoveSpecialCharacters(string query)
    {
        var builder = new StringBuilder(query.Length);
        foreach (var character in query)
        {
            // Each UTF-16 unit is tested alone, so both halves of a surrogate pair fail and
            // characters outside the Basic Multilingual Plane are dropped; combining marks are
            // dropped too.
            if (char.IsLetterOrDigit(character) || char.IsWhiteSpace(character))
            {
                builder.Append(character);
            }
        }

        return builder.ToString();
    }
}
