/*
 * Holds one DJ style for a track, with optional strength, energy, rate and set time, and a flag
 * for the track's default style.
 */
namespace EvdaVo.HydraTION.Data;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public sealed class TrackDjStyleProfile
{
    public long TrackId { get; set; }
    public required string Style { get; set; }
    public int? Strength { get; set; }
    public int? Energy { get; set; }
    public int? Rate { get; set; }
    public string? SetTime { get; set; }
    public bool IsDefault { get; set; }
}
