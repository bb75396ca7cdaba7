/*
 * Five health states for an external service: no data, credentials saved but unchecked, latest
 * operation succeeded, earlier success followed by a failure, and a failed test with a known
 * cause.
 */
namespace EvdaVo.HydraTION.Dashboard.Services;

public enum ServiceHealthState
{
    /// <summary>Nothing recorded yet and nothing stored ("nie sprawdzono").</summary>
    NoData,

    /// <summary>Credentials stored, not yet checked since the last change.</summary>
    SavedUnchecked,

    /// <summary>Last real operation succeeded.</summary>
    Worked,

    /// <summary>Worked earlier; the last real operation did not succeed ("ostatnie działanie nie udało się").</summary>
    WorkedEarlier,

    /// <summary>Last test failed with an identified cause.</summary>
    Error,
}
