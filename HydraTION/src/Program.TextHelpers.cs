/*
 * Maps blank optional text to null, trims the rest, and joins a quality rule's extension, operator
 * and bit rate.
 */
using EvdaVo.HydraTION.Models;

public partial class Program {
    internal static string? NormalizeOptional(string? s)
    {
        return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }

    internal static string FormatQualityRule(QualityRule r)
    {
        // Without an operator the bit rate is dropped too, leaving only the extension.
        return r.Operator == null ? r.Extension : $"{r.Extension}{r.Operator}{r.BitRate}";
    }
}
