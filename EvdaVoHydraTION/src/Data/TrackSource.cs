/*
 * Describes one source a track's file can be fetched from: its kind and JSON locator, expected
 * size and duration, attempt and success counts, last outcome, file path and state.
 */
namespace EvdaVo.HydraTION.Data;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public sealed class TrackSource
{
    public long Id { get; set; }
    public long TrackId { get; set; }

    /// <summary>
    /// Kind defaults to a fixed network name, and Locator defaults to an empty JSON object.
    /// </summary>
    public string Kind { get; set; } = "soulseek";
    public string Locator { get; set; } = "{}";

    public long? ExpectedBytes { get; set; }
    public int? ExpectedDurationMs { get; set; }

    public int Attempts { get; set; }
    public int Successes { get; set; }

    public DateTimeOffset? LastAttemptAt { get; set; }
    public DateTimeOffset? LastSuccessAt { get; set; }
    public string? LastOutcome { get; set; }

    public string? FoundQuery { get; set; }

    /// <summary>
    /// Czas wygaszenia źródła.
    /// </summary>
    public DateTimeOffset? ExtinguishedAt { get; set; }

    /// <summary>
    /// Ostatni czas wygaszenia źródła.
    /// </summary>
    public DateTimeOffset? LastExtinguishedAt { get; set; }

    /// <summary>
    /// Ścieżka pliku źródła.
    /// </summary>
    public string? FilePath { get; set; }

    public long? SessionId { get; set; }

    /// <summary>
    /// A new source starts as TrackSourceState.Candidate.
    /// </summary>
    public string State { get; set; } = TrackSourceState.Candidate;
}
