/*
 * The three status values of a phantom (a downloaded file whose track is no longer in its
 * playlist), kept as the exact strings written to the metadata sidecar, plus the list of all of them.
 */
namespace EvdaVo.HydraTION.Models;

public static class PhantomStatus
{
    /// <summary>
    /// These stored values are Polish strings, so comparisons must use them exactly rather than the
    /// English constant names.
    /// </summary>
    public const string Unrecognized = "nierozpoznany";
    public const string Kept = "zachowany";
    public const string Rejected = "odrzucony";

    /// <summary>
    /// Holds exactly the three status values above, in declaration order; being a readonly array,
    /// its elements can still be reassigned at runtime even though the field cannot.
    /// </summary>
    public static readonly string[] All = [Unrecognized, Kept, Rejected];
}
