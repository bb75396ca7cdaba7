namespace EvdaVo.HydraTION.Models;

/// <summary>
/// User-supplied filter overrides: free-text phrase lists (case-insensitive substring match against the
/// search result's full filename) and quality rules (parsed by QualityRule.Parse and matched against each
/// candidate's file extension and bitrate).
/// </summary>
public sealed record QualityFilter(
    IReadOnlyList<string> PreferPhrases,
    IReadOnlyList<string> RejectPhrases,
    IReadOnlyList<QualityRule> PreferQualityRules,
    IReadOnlyList<QualityRule> RejectQualityRules)
{
    /// <summary>
    /// Defaults reject lossless formats and low-bitrate MP3 and prefer 320 kbps MP3, so "mp3=320"
    /// survives the reject rules.
    /// </summary>
    public static QualityFilter Default { get; } = new(
        new[] { "extended" },
        new[] { "radio mix" },
        new[] { QualityRule.Parse("mp3=320") },
        new[] { QualityRule.Parse("flac"), QualityRule.Parse("wav"), QualityRule.Parse("mp3<320") });

    /// Builds a filter from comma-separated text-field values. Null means the flag wasn't passed: falls back to
    /// the corresponding Default value. Empty string after trimming parses to an empty list (no preference).
    public static QualityFilter FromOverrides(string? preferPhrases, string? rejectPhrases, string? preferQuality, string? rejectQuality) =>
        new(
            preferPhrases is null ? Default.PreferPhrases : SplitPhrases(preferPhrases),
            rejectPhrases is null ? Default.RejectPhrases : SplitPhrases(rejectPhrases),
            preferQuality is null ? Default.PreferQualityRules : SplitQualityRules(preferQuality),
            rejectQuality is null ? Default.RejectQualityRules : SplitQualityRules(rejectQuality));

    /// Comma-joined PreferPhrases, suitable for putting straight into a TextBox.
    public string PreferPhrasesText => string.Join(",", PreferPhrases);

    public string RejectPhrasesText => string.Join(",", RejectPhrases);

    public string PreferQualityText => string.Join(",", PreferQualityRules.Select(RuleToString));

    public string RejectQualityText => string.Join(",", RejectQualityRules.Select(RuleToString));

    /// <summary>
    /// Inverse of the rule text form, so "mp3&lt;320" round-trips through the text properties.
    /// </summary>
    private static string RuleToString(QualityRule r) =>
        r.Operator is null ? r.Extension : $"{r.Extension}{r.Operator}{r.BitRate}";

    /// <summary>
    /// Blank entries are dropped, so "a,,b" gives two phrases and "," gives none; duplicates are
    /// kept.
    /// </summary>
    private static IReadOnlyList<string> SplitPhrases(string value)
    {
        var phrases = new List<string>();
        phrases.AddRange(value.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0));
        return phrases;
    }

    private static IReadOnlyList<QualityRule> SplitQualityRules(string value)
    {
        var rules = new List<QualityRule>();
        // Each trimmed non-blank entry goes to QualityRule.Parse, so a malformed rule fails here
        // however Parse reports it.
        rules.AddRange(value.Split(',').Select(r => r.Trim()).Where(r => r.Length > 0).Select(QualityRule.Parse));
        return rules;
    }
}
