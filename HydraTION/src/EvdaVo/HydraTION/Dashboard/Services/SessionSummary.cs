/*
 * Immutable positional record holding one session's counts, latest activity time and last sync
 * status, compared by value.
 */
using System;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Callers that omit Number and CreatedAtUtc get 0 and default(DateTimeOffset); the two last-sync
/// times are nullable.
/// </summary>
public sealed record SessionSummary(
    string Name,
    string Date,
    string Label,
    string Directory,
    int Downloaded,
    int NotFound,
    int FilesTotal,
    int Quarantine,
    int Accepted,
    int Rejected,
    int Kept,
    int Exported,
    DateTimeOffset LastActivityUtc,
    bool HasSessionInfo,
    string? PlaylistUrl,
    DateTimeOffset? LastSyncStartedAtUtc,
    DateTimeOffset? LastSyncFinishedAtUtc,
    bool LastSyncCancelled,
    int LastSyncTrackCount,
    int Number = 0,
    DateTimeOffset CreatedAtUtc = default);
