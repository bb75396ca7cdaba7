/*
 * Display records for per-service health: a service view holds its overall state, its last failure
 * and each operation class's last outcome. The connection reading, stale class and failure causes
 * are optional init-only properties.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>One operation class's last outcome within a service.</summary>
public sealed record ServiceOperationView(
    string Class, bool Ok, DateTimeOffset At, string? Error)
{
    public string? Cause { get; init; }
}

/// <summary>
/// A service's health in display form, with the outcome of each of its operation classes.
/// </summary>
public sealed record ServiceHealthView(
    string Service, ServiceHealthState State, DateTimeOffset? At, string? FailedClass, string? Error,
    IReadOnlyList<ServiceOperationView> Classes)
{
    public bool? Connected { get; init; }

    public string? StaleClass { get; init; }

    public string? FailedCause { get; init; }
}
