/*
 * Lists the text values Track.State may take; a new Track starts at Candidate.
 */
namespace EvdaVo.HydraTION.Data;

/// <summary>
/// Dopuszczone wartości <see cref="Track.State"/>. String, a nie enum: kolumna tekstowa
/// z CHECK-iem w schemacie.
/// </summary>
public static class TrackState
{
    public const string Candidate = "candidate";
    public const string Downloading = "downloading";
    public const string Quarantine = "quarantine";
    public const string Rejected = "rejected";
    public const string Accepted = "accepted";
    public const string Tagged = "tagged";
    public const string Exporting = "exporting";
    public const string Exported = "exported";

    /// <summary>
    /// All must list every constant above, so a newly added state has to be put here too.
    /// </summary>
    public static readonly string[] All = { Candidate, Downloading, Quarantine, Rejected, Accepted, Tagged, Exporting, Exported };
}
