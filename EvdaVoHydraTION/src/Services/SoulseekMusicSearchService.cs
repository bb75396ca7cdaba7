/*
 * Holds search data: a candidate pairs a username with one shared file and its query, and an
 * attempt result bundles candidates, a match flag, optional counts and an alias id.
 */
using Soulseek;
using EvdaVo.HydraTION.Data;

namespace EvdaVo.HydraTION.Services;

public sealed record SoulseekFileCandidate(string Username, Soulseek.File File, string? Query = null);
public sealed record SearchAttemptResult(
    IReadOnlyList<SoulseekFileCandidate> Candidates,
    bool HadMatchingCandidate,
    int? Responses = null,
    int? Files = null,
    long? AliasId = null);

/// <summary>
/// A search term from the alias table. <c>Format</c>/<c>MinQuality</c> are both optional;
/// setting either one overrides the default quality policy for this query.
/// </summary>
public sealed record AliasQuery(long Id, string Query, string? Format, string? MinQuality)
{
    /// <summary>
    /// Whitespace-only values do not count as set.
    /// </summary>
    public bool OverridesQuality => !string.IsNullOrWhiteSpace(Format) || !string.IsNullOrWhiteSpace(MinQuality);
}
