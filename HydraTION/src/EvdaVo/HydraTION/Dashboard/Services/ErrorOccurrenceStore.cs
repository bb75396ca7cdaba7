/*
 * Declares immutable records for dashboard error data: an error occurrence with exception text, a
 * system sample, recent log lines, a repeat count that defaults to 1, and optional fields, all
 * built by position or with `with` copies.
 */
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using EvdaVo.HydraTION;
using EvdaVo.HydraTION.Shared;

namespace EvdaVo.HydraTION.Dashboard.Services;

// ErrorOccurrence as it lives in memory and is sent to the UI.
    public sealed record ErrorOccurrence(
        string Id,
        string Kind,
        DateTimeOffset AtUtc,
        string Location,
        string ExceptionType,
        string Message,
        string StackTrace,
        string Source,
        int HResult,
        IReadOnlyList<string> InnerExceptions,
        SystemSample System,
        IReadOnlyList<string> LastLog,
        int Count = 1,
        string? UserKind = null,        // friendly category, for the person reading it
        string? UserDescription = null, // one plain sentence: what likely happened
        string? Feature = null,
        bool Modal = true,
        string? Code = null,
        string? Title = null,
        string? Knowledge = null,
        string? FixText = null,
        string? FixRef = null,
        IReadOnlyList<string>? BlockedFeatures = null,
        IReadOnlyList<InnerExceptionDetail>? InnerDetails = null);

/// <summary>
/// One inner exception in structured form, for the nullable InnerDetails list, alongside the plain
/// InnerExceptions strings; only Type is required.
/// </summary>
public sealed record InnerExceptionDetail(
    string Type,
    string? Message,
    string? TargetSite,
    string? StackTrace);

/// <summary>
/// Per-service status summary; State is free text, and restart time and last error may be absent.
/// </summary>
public sealed record ServiceState(
    string Name,
    string Feature,
    string State,
    int FailuresLastHour,
    DateTimeOffset? NextRestartUtc,
    string? LastError);
