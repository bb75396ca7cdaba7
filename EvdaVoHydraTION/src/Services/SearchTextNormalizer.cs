/*
 * Reduces text to one comparable form, so query words and tag words line up token for token.
 */
using System.Text;

namespace EvdaVo.HydraTION.Services;

/// <summary>
/// Jedyna normalizacja tekstu używana zarówno do budowania zapytania Soulseek, jak
/// i do porównywania z ID3 — wymóg: wyszukiwanie i porównywanie muszą używać identycznej
/// normalizacji.
/// </summary>
public static class SearchTextNormalizer
{
    /// <summary>
    /// Apostrophes are removed, and every other non-alphanumeric character splits words. Example:
    /// "Rock'n Roll!" gives " rockn roll ", and empty input gives two spaces.
    /// </summary>
    public static string Normalize(string s)
    {
        s = s.Replace("'", "").Replace("’", "").ToLowerInvariant();
        var sb = new StringBuilder();
        foreach (var c in s)
            sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
        return " " + string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)) + " ";
    }
}
