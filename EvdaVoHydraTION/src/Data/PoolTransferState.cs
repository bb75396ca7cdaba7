/*
 * Keeps the current transfer escalation state of one base name in a pool session: when its counter
 * starts, since when the state has held, and which slot is active.
 */
namespace EvdaVo.HydraTION.Data;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

/// <summary>
/// Trwały stan eskalacji transferu dla nazwy w puli.
/// </summary>
public sealed class PoolTransferState
{
    public long Id { get; set; }
    /// <summary>
    /// Uses the same PoolSessionId and BaseName pair as PoolRound.
    /// </summary>
    public long PoolSessionId { get; set; }
    public required string BaseName { get; set; }

    /// <summary>
    /// Moment, od którego liczony jest licznik.
    /// </summary>
    public DateTimeOffset CounterFrom { get; set; }

    /// <summary>
    /// Czas wejścia w bieżący stan.
    /// </summary>
    public DateTimeOffset? StateSince { get; set; }

    /// <summary>
    /// Numer aktywnego slotu transferu; <c>null</c>, gdy brak.
    /// </summary>
    public int? Q { get; set; }
}
