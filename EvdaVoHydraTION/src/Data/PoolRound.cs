/*
 * Stores one row for each escalation round played for a base name within a pool session, with its
 * time, outcome, origin and the run of failed transfers.
 */
namespace EvdaVo.HydraTION.Data;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

/// <summary>
/// Rozegrana runda eskalacji dla nazwy w puli: kiedy, z jakim skutkiem i z jakiego
/// pochodzenia.
/// </summary>
public sealed class PoolRound
{
    public long Id { get; set; }
    /// <summary>
    /// The round points at its pool by PoolSessionId and at the name by BaseName, not at a
    /// PoolEntry.
    /// </summary>
    public long PoolSessionId { get; set; }
    public required string BaseName { get; set; }

    /// <summary>Czas UTC.</summary>
    public DateTimeOffset At { get; set; }

    /// <summary>Skutek rundy.</summary>
    public required string Outcome { get; set; }

    /// <summary>
    /// Pochodzenie zdarzenia.
    /// </summary>
    public required string Origin { get; set; }

    /// <summary>
    /// Ile eskalacji z rzędu utknęło na nieudanym transferze.
    /// </summary>
    public int TransfersFailed { get; set; }
}
