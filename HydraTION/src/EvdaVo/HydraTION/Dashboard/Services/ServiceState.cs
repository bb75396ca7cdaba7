/*
 * Holds one background worker's displayed status as an immutable record with value-based equality.
 */
namespace EvdaVo.HydraTION.Dashboard.Services;

public sealed record ServiceState(
    string Name,
    string Feature,
    string State,
    int FailuresLastHour,
    DateTimeOffset? NextRestartUtc,
    string LastError);
