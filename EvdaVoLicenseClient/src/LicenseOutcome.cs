/*
 * The technical outcome of one licensing operation (activate, refresh, deactivate), before any
 * wording is chosen for it.
 */
namespace EvdaVo.License.Client;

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

    /// <summary>Transient: the refresh loop retries it with backoff, like ServerUnavailable.</summary>
    MonitoringBackoff,
}
