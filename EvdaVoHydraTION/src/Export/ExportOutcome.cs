namespace EvdaVo.HydraTION.Export;

/// <summary>
/// Result of exporting one item. Stable <see cref="Code"/> tokens generic callers branch on, plus
/// optional side results.
/// </summary>
public sealed record ExportOutcome(
    string Code,
    string? Reason = null,
    string? ExportId = null,
    string? Destination = null,
    IReadOnlyList<string>? Written = null,
    IReadOnlyList<string>? Skipped = null,
    IReadOnlyList<string>? BlockDropped = null,
    IReadOnlyList<string>? TokensDropped = null,
    IReadOnlyList<CommentsLine.SkippedToken>? TokensSkipped = null,
    OtherSessionInfo? OtherSession = null,
    int AliasEntries = 0,
    int AliasCopied = 0,
    IReadOnlyList<string>? Orphans = null,
    string? MainDestination = null,
    IReadOnlyList<string>? Files = null)
{
    /// <summary><c>true</c> when a main destination is set.</summary>
    public bool MainExported => MainDestination is not null;

    /// <summary><c>true</c> for <c>ready_for_import</c> and <c>already_exported</c>.</summary>
    public bool Ok => Code is "ready_for_import" or "already_exported";
}
