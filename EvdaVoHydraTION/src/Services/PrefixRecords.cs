/*
 * Value records of the prefix migration. PrefixRow is a snapshot of one session_track_state row
 * as it is stored in the manifest. PrefixItem is one group or entry left unchanged, with its
 * reason. PrefixScan is what a dry plan found, and PrefixReport what a run or a revert did.
 */
namespace EvdaVo.HydraTION.Services;

public sealed record PrefixRow(
    string State,
    DateTimeOffset? DecidedAt,
    string? RelativePath,
    string? AttemptId,
    DateTimeOffset ChangedAt);

public sealed record PrefixItem(string Reason, string Session, string Name, int Files);

public sealed record PrefixScan(int Renameable, IReadOnlyList<PrefixItem> Skipped);

public sealed record PrefixReport(
    int Total,
    int Renamed,
    int Skipped,
    bool Cancelled,
    bool NothingSaved,
    string? Manifest,
    string? Error,
    IReadOnlyList<PrefixItem> Items,
    int AlreadyOld = 0,
    string? DatabaseCopy = null);
