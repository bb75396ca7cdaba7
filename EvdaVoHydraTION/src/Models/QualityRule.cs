/*
 * Parses a compact rule spec such as "mp3<320" into an extension, an optional comparison operator
 * and a bit-rate, and tests a candidate's extension and bit-rate against it. Parse is the only
 * path that validates the spec's form. Matches checks the extension first, then whether there is
 * an operator, then the bit-rate.
 */
using System.Text.RegularExpressions;
using EvdaVo.HydraTION.I18n;

namespace EvdaVo.HydraTION.Models;

/// <summary>
/// Granular selector (DD-QUALITY-FILTER). Recognised spec forms are
/// <c>"extension"</c> (type-only), <c>"extension{op}bitrate"</c> (op ∈ <c>&lt;</c> <c>&gt;</c> <c>=</c>).
/// </summary>
/// <param name="Extension">normalized extension without the leading dot, lowercase, e.g. <c>"mp3"</c>, <c>"flac"</c>.</param>
/// <param name="Operator">null = type-only; <c>'&lt;'</c> upper bound; <c>'&gt;'</c> lower bound; <c>'='</c> exact.</param>
/// <param name="BitRate">null iff <paramref name="Operator"/> is null.</param>
public sealed record QualityRule(string Extension, char? Operator, int? BitRate)
{
    /// <summary>
    /// Matches the whole string: one alphanumeric run, then optionally one operator followed
    /// directly by digits, so "mp3 = 320" and "mp3=" both fail.
    /// </summary>
    private static readonly Regex SpecRe = new(@"^([a-zA-Z0-9]+)(?:([<>=])(\d+))?$", RegexOptions.Compiled);

    /// <summary>True iff a result with this extension and bit-rate matches the rule.
    /// Unknown bit-rate (unparsable candidate, e.g. FLAC/WAV) is treated per <paramref name="unknownBitRateMatches"/>.</summary>
    public bool Matches(string extensionNoDot, int? bitRate, bool unknownBitRateMatches)
    {
        if (!string.Equals(Extension, extensionNoDot, StringComparison.OrdinalIgnoreCase)) return false;
        if (Operator is null) return true;          // type-only: any bit-rate (or none)
        // Reached only for rules with an operator, e.g. "mp3=320" tested against a file whose
        // bit-rate could not be read, so the caller decides the outcome.
        if (bitRate is null) return unknownBitRateMatches; // filename had no parseable bit-rate
        return Operator switch
        {
            '=' => bitRate == BitRate,
            '>' => bitRate > BitRate,
            '<' => bitRate < BitRate,
            _ => false,
        };
    }

    public static QualityRule Parse(string spec)
    {
        var m = SpecRe.Match(spec.Trim());
        if (!m.Success) throw DomainError.Of<ArgumentException>(msg => new ArgumentException(msg), "msg.err.quality_rule_invalid", ("spec", spec));
        string ext = m.Groups[1].Value.ToLowerInvariant();
        char? op = m.Groups[2].Success ? m.Groups[2].Value[0] : (char?)null;
        // For "mp3<320" this gives ("mp3", '<', 320), and Matches("MP3", 256, false) is then true;
        // digits beyond the int range make int.Parse throw.
        int? br = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : (int?)null;
        return new QualityRule(ext, op, br);
    }
}
