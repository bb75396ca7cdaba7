/*
 * Holds one approved metadata value for a track by field name, with where it came from, when it
 * was approved and, optionally, when it was written.
 */
namespace EvdaVo.HydraTION.Data;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public sealed class TrackMetadataField
{
    public long TrackId { get; set; }
    public string Field { get; set; } = "";
    public string Value { get; set; } = "";
    public string OriginKind { get; set; } = MetadataOriginKind.Provider;
    public long? OriginId { get; set; }
    public DateTimeOffset ApprovedAt { get; set; }
    public DateTimeOffset? WrittenAt { get; set; }
}
