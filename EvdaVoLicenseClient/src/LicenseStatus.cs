/*
 * The licence status a client reports from its stored verdict, the clock and the ratchet, without
 * any network call.
 */
namespace EvdaVo.License.Client;

/// <summary>
/// Status derived from latched time and the injected clock — never free-standing (#47). A state
/// without a time basis cannot be expressed, which is what makes the primitive reusable.
/// </summary>
public enum LicenseStatus
{
    /// <summary>No licence is stored.</summary>
    NoKey,

    /// <summary>Current lease is valid.</summary>
    Active,

    /// <summary>Lease expired and the grace period has ended.</summary>
    Expired,

    /// <summary>Licence revoked.</summary>
    Revoked,

    /// <summary>The stored material is unusable and needs a new activation.</summary>
    ReactivationRequired,
}
