/*
 * Immutable records with value equality describe one rename batch; a manifest holds the batch's
 * entries, its creation time and a database copy.
 */
namespace EvdaVo.HydraTION.Services;

/// <summary>
/// One renamed file, with its size, time and header hash, and its database rows before and after
/// the rename.
/// </summary>
public sealed record PrefixEntry(
    string Session,
    string TrackBaseName,
    string From,
    string To,
    string State,
    long Size,
    DateTime ModifiedUtc,
    string HeaderHash,
    string Slot,
    PrefixRow Before,
    PrefixRow After,
    PrefixRow ReplacedPrimary,
    IReadOnlyList<int> IndexLines,
    IReadOnlyList<long> TrackSources);

public sealed record PrefixManifest(
    DateTimeOffset CreatedUtc,
    string DatabaseCopy,
    IReadOnlyList<PrefixEntry> Entries);
