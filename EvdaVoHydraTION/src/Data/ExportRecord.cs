/*
 * Tracks the export of one track to a target: where the copy lives, hashes of source and target
 * content, the target's size and modification time, the XML values written, the files created and
 * the export's state. ExportState separates the Active states, Planned through NeedsDecision, from
 * the finished states Cancelled, Failed and Replaced.
 */
namespace EvdaVo.HydraTION.Data;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

/// <summary>
/// Ślad eksportu utworu: stan (<see cref="ExportState"/>), kopia pliku i dane XML.
/// </summary>
public sealed class ExportRecord
{
    public required string ExportId { get; set; }
    public long TrackId { get; set; }
    public required string Target { get; set; }

    public int AliasStyleId { get; set; }

    public required string Location { get; set; }
    public required string LocationNorm { get; set; }
    /// <summary>
    /// These three start as empty strings, so an unset value reads as empty rather than null,
    /// unlike the nullable audio hashes.
    /// </summary>
    public string SourceHash { get; set; } = "";
    public string TargetHash { get; set; } = "";
    public string StyleKey { get; set; } = "";
    public string? SourceAudioHash { get; set; }
    public string? TargetAudioHash { get; set; }
    public long? TargetSize { get; set; }
    /// <summary>
    /// The target's modification time is kept as UTC ticks in a long rather than as a
    /// DateTimeOffset.
    /// </summary>
    public long? TargetMtimeUtcTicks { get; set; }
    public string? TagRuleVersion { get; set; }
    public string? XmlSnapshotKey { get; set; }
    public string? XmlComments { get; set; }
    public int? XmlRating { get; set; }
    public string? XmlColour { get; set; }
    public string? XmlTokenReport { get; set; }
    public string? XmlGroups { get; set; }
    /// <summary>
    /// CreatedFiles is JSON text starting as an empty array.
    /// </summary>
    public string CreatedFiles { get; set; } = "[]";
    public string? SourceSession { get; set; }

    public string? TribaseTrackId { get; set; }

    /// <summary>Jedno z <see cref="ExportState.All"/>.</summary>
    public required string State { get; set; }

    public string? BaseRevision { get; set; }

    /// <summary>
    /// Wartości hydracji sprzed zapisu, w JSONie.
    /// </summary>
    public string? PreviousHydrationValues { get; set; }

    /// <summary>
    /// Decyzja stylowa eksportu.
    /// </summary>
    public string? Decision { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>
/// Dopuszczone stany <see cref="ExportRecord.State"/>.
/// </summary>
public static class ExportState
{
    public const string Planned = "planned";
    public const string Copied = "copied";
    public const string Tagged = "tagged";
    public const string ReadyForImport = "ready_for_import";
    public const string NeedsDecision = "needs_decision";
    public const string Cancelled = "cancelled";
    public const string Failed = "failed";
    public const string Replaced = "replaced";

    /// <summary>
    /// Active is All without Cancelled, Failed and Replaced. A new state goes into All, and also
    /// into Active if it should count as active.
    /// </summary>
    public static readonly string[] Active = { Planned, Copied, Tagged, ReadyForImport, NeedsDecision };
    public static readonly string[] All = { Planned, Copied, Tagged, ReadyForImport, NeedsDecision, Cancelled, Failed, Replaced };
}
