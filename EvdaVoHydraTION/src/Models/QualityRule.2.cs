namespace EvdaVo.HydraTION.Models;

using System.Text.RegularExpressions;

/// <summary>A single quality rule, e.g. "wav" or "mp3>320" or "flac=16".</summary>
public sealed partial record QualityRule(string Extension, char? Operator, int? BitRate)
{
    /// <summary>
    /// Checks whether a candidate file (extension + optional bit rate) matches this rule.
    /// When an operator is set and the candidate bit rate is unknown, the rule counts as a match
    /// only if <paramref name="unknownBitRateMatches"/> is true (used for Reject detection where
    /// we don't want to warn on files whose bit rate cannot be determined).
    /// </summary>
    public bool Matches(string extensionNoDot, int? bitRate, bool unknownBitRateMatches)
    {
        // Extensions compare case-insensitively, so a rule parsed as "flac" also matches a file
        // ending ".FLAC".
        if (!string.Equals(Extension, extensionNoDot, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A rule with no operator accepts any bit rate of that extension, known or not.
        if (Operator is null)
        {
            return true;
        }

        // Unknown bit rate only reaches here when an operator exists; the caller decides the
        // outcome.
        if (bitRate is null)
        {
            return unknownBitRateMatches;
        }

        // Comparisons are strict: "mp3>320" rejects exactly 320, and only "=" accepts it.
        return Operator switch
        {
            '=' => bitRate.Value == BitRate,
            '>' => bitRate.Value > BitRate,
            '<' => bitRate.Value < BitRate,
            _ => false
        };
    }

    /// <summary>Parses a single spec such as "wav", "mp3>320", "flac=16", "m4a&lt;192".</summary>
    public static QualityRule Parse(string spec)
    {
        // Surrounding whitespace is trimmed, but spaces around the operator fail the pattern, so
        // "mp3 > 320" throws.
        var match = SpecPattern().Match(spec.Trim());
        if (!match.Success)
        {
            throw new ArgumentException(
                $"Nieprawidłowa reguła jakości: '{spec}'. Oczekiwany format: 'rozszerzenie' albo 'rozszerzenie<op><liczba>' (op = <, =, >).");
        }

        var ext = match.Groups[1].Value.ToLowerInvariant();
        char? op = match.Groups[2].Success ? match.Groups[2].Value[0] : null;
        // The pattern allows unbounded digits, so an over-long number makes int.Parse throw
        // OverflowException rather than ArgumentException.
        int? bitRate = match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : null;

        return new QualityRule(ext, op, bitRate);
    }

    /// <summary>
    /// Operator and number are optional together: "mp3&gt;" or "mp3320x" do not match.
    /// </summary>
    [GeneratedRegex(@"^([a-zA-Z0-9]+)(?:([<>=])(\d+))?$")]
    private static partial Regex SpecPattern();
}
