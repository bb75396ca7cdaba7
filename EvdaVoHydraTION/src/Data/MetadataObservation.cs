/*
 * Stores one raw payload a provider returned for a track, as JSON text starting as an empty
 * object, with an optional provider reference and confidence.
 */
namespace EvdaVo.HydraTION.Data;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public sealed class MetadataObservation
{
    public long Id { get; set; }
    public long TrackId { get; set; }
    public string Provider { get; set; } = "";
    public string Payload { get; set; } = "{}";
    public string? ProviderRef { get; set; }
    public DateTimeOffset ObservedAt { get; set; }
    public double? Confidence { get; set; }
}
