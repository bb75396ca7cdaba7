/*
 * Holds the four lists that decide which search results are dropped and which are ranked higher,
 * plus a stock set built by parsing fixed specs. FromOverrides replaces each list wholesale when
 * its override string is given and otherwise reuses the stock list, so an override never merges
 * with the stock entries. The Text properties write the lists back as comma-joined specs that the
 * split helpers can read again.
 */
namespace EvdaVo.HydraTION.Models;

/// <summary>
/// Effective quality-filter config (DD-QUALITY-FILTER). Shared by redownload and refresh-wishlist.
/// </summary>
/// <param name="PreferPhrases">ranking-secondary: results containing the phrase win over non-preferred peers at the same reject/extension-tier rank.</param>
/// <param name="RejectPhrases">hard: matches are filtered out.</param>
/// <param name="PreferQualityRules">if empty, container-extension ranking applies; otherwise these (in order) replace it.</param>
/// <param name="RejectQualityRules">drop any result whose ext (and optionally bit-rate) matches.</param>
public sealed record QualityFilter(
    IReadOnlyList<string> PreferPhrases,
    IReadOnlyList<string> RejectPhrases,
    IReadOnlyList<QualityRule> PreferQualityRules,
    IReadOnlyList<QualityRule> RejectQualityRules)
{
    /// <summary>The tool's stock filter.</summary>
    public static QualityFilter Default { get; } = new(
        PreferPhrases: new[] { "extended" },
        RejectPhrases: new[] { "radio mix" },
        PreferQualityRules: new[] { QualityRule.Parse("mp3=320") },
        RejectQualityRules: new[] { QualityRule.Parse("flac"), QualityRule.Parse("wav"), QualityRule.Parse("mp3<320") });

    /// <summary>Layer per-run full-list overrides on top of <see cref="Default"/>.
    /// <c>null</c> for any field = use the Default. Each string is a comma-separated phrase / rule spec list (split here).</summary>
    public static QualityFilter FromOverrides(string? preferPhrases, string? rejectPhrases, string? preferQuality, string? rejectQuality)
        => new(
            preferPhrases is null ? Default.PreferPhrases : SplitPhrases(preferPhrases),
            rejectPhrases is null ? Default.RejectPhrases : SplitPhrases(rejectPhrases),
            preferQuality is null ? Default.PreferQualityRules : SplitQualityRules(preferQuality),
            rejectQuality is null ? Default.RejectQualityRules : SplitQualityRules(rejectQuality));

    /// <summary>Comma-joined phrases for persisting back into a <see cref="SessionInfo"/>.</summary>
    public string PreferPhrasesText => string.Join(",", PreferPhrases);
    public string RejectPhrasesText => string.Join(",", RejectPhrases);
    /// <summary>
    /// Round trip: the stock rules come back as "mp3=320" and "flac,wav,mp3&lt;320", because Parse
    /// has already lowercased each extension.
    /// </summary>
    public string PreferQualityText => string.Join(",", PreferQualityRules.Select(RuleToString));
    public string RejectQualityText => string.Join(",", RejectQualityRules.Select(RuleToString));

    /// <summary>
    /// Type-only rules carry no operator, so only the extension is written, matching the
    /// "extension" spec form that Parse accepts.
    /// </summary>
    private static string RuleToString(QualityRule r)
        => r.Operator is { } op ? $"{r.Extension}{op}{r.BitRate}" : r.Extension;

    /// <summary>
    /// An empty or all-comma override yields an empty list rather than the Default, because blank
    /// entries are removed after trimming.
    /// </summary>
    private static IReadOnlyList<string> SplitPhrases(string value)
        => value.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();

    /// <summary>
    /// One invalid entry, e.g. "mp3 320", makes Parse throw, which aborts the whole override
    /// instead of skipping that entry.
    /// </summary>
    private static IReadOnlyList<QualityRule> SplitQualityRules(string value)
        => value.Split(',').Select(r => r.Trim()).Where(r => r.Length > 0).Select(QualityRule.Parse).ToList();
}
