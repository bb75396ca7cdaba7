/*
 * Declares two immutable data records with value equality and no behaviour of their own: one for a
 * session's counts and state, one for a track's transfer rounds.
 */
namespace EvdaVo.HydraTION.Dashboard.Services;

using System;

/// <summary>
/// Parameters from Number onward have defaults, so callers may omit them; an omitted CreatedAtUtc
/// is default(DateTimeOffset), not the current time.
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
    DateTimeOffset CreatedAtUtc = default,
    bool Archived = false,
    DateTimeOffset? ArchivedAtUtc = null,
    int Uncategorized = 0,
    int NeverAttempted = 0,
    string? CsvFileName = null,
    int PoolEntries = 0,
    bool CosineSource = false,
    int TransferFailed = 0,
    int InReview = 0,
    int AlternativesWaiting = 0,
    int TracksTotal = 0,
    int TracksWithFile = 0);

/// <summary>
/// Being a readonly record struct, it is copied by value, and instances with equal Rounds, InState
/// and Q compare equal.
/// </summary>
public readonly record struct TransferRoundInfo(int Rounds, bool InState, int? Q);
