using EvdaVo.License.Core;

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

/// <summary>Outcome of a licensing operation; mirrors the fallaMJ disposition table.</summary>
public enum LicenseOutcome
{
    /// <summary>Activated or refreshed.</summary>
    Active,

    /// <summary>Lease expired (also the honest message when refresh is impossible, C10).</summary>
    Expired,

    /// <summary>Licence revoked.</summary>
    Revoked,

    /// <summary>The key does not have the expected shape (wrong length, version, checksum).</summary>
    InvalidKeyFormat,

    /// <summary>Structurally valid but no matching licence on the server.</summary>
    InvalidKey,

    /// <summary>Seat limit of the licence reached.</summary>
    DeviceLimit,

    /// <summary>Subscription expired.</summary>
    SubscriptionExpired,

    /// <summary>Subscription revoked.</summary>
    SubscriptionRevoked,

    /// <summary>Past the 2-year maximum offline window (D3); disposition screen, not a message.</summary>
    ReactivationRequired,

    /// <summary>Server or transport error (not a user-focused refusal).</summary>
    ServerUnavailable,

    /// <summary>Rate limited.</summary>
    RateLimited,

    /// <summary>Refresh was requested though no licence is stored (C10: silent).</summary>
    NoKey,

    /// <summary>Deactivated locally.</summary>
    Deactivated,

    /// <summary>Another licensing operation is in progress.</summary>
    Busy,

    /// <summary>The local store could not be used (#21: a new-store start is not backup discard).</summary>
    StorageUnavailable,
}

/// <summary>
/// Outcome plus the user-facing message. The two are decoupled (#18): protocol enums and backend
/// error codes stay stable while wording changes freely.
/// </summary>
/// <param name="Outcome">Technical result.</param>
/// <param name="Status">Client-derived status at the moment of the call.</param>
/// <param name="Message">User copy when one applies; <c>null</c> for silent outcomes.</param>
public sealed record LicenseResult(LicenseOutcome Outcome, LicenseStatus Status, string? Message);

/// <summary>
/// Stable protocol strings, decoupled from wording (#18) so copy can change without breaking
/// compatibility. Mirrors the fallaMJ <c>OperationType</c>: three fixed strings.
/// </summary>
public static class LicenseOperation
{
    /// <summary>First claim or reactivation — the server rejects a redundant retry (#18).</summary>
    public const string Activate = "activate";

    /// <summary>Lease renewal; a cold start claims a lost ack instead of spending a seat.</summary>
    public const string Refresh = "refresh";

    /// <summary>Releases the seat and permanently refuses further refreshes of that licence.</summary>
    public const string Deactivate = "deactivate";
}
