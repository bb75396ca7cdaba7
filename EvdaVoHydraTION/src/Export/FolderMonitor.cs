/*
 * Records holding the outcome of checking a target folder: severity-and-code findings, plus the
 * resolved path and case-sensitivity, each null when unknown.
 */
namespace EvdaVo.HydraTION.Export;

/// <summary>A single finding about a target folder: its severity and code.</summary>
public sealed record FolderFinding(string Severity, string Code)
{
    /// <summary>Severity of an error.</summary>
    public const string Error = "error";

    /// <summary>Severity of a warning.</summary>
    public const string Warning = "warning";

    /// <summary>Severity of a note.</summary>
    public const string Info = "info";
}

/// <summary>
/// The findings about a target folder, with its real path and whether it is case-sensitive, where known.
/// </summary>
public sealed record FolderValidation(
    IReadOnlyList<FolderFinding> Findings, string? RealPath, bool? CaseSensitive)
{
    /// <summary>
    /// Only findings with error severity count, so warnings and info alone, or an empty list, give
    /// false.
    /// </summary>
    public bool HasError => Findings.Any(f => f.Severity == FolderFinding.Error);

    /// <summary>
    /// This matches the code by exact string equality, whatever the severity.
    /// </summary>
    public bool Has(string code) => Findings.Any(f => f.Code == code);
}
