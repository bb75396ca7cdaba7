/*
 * Immutable snapshot of one download queue entry, with its position, kind, session, track details,
 * state, peer, progress, timestamps, file name and tag status, and optional wait and message
 * details.
 */
using System.Text.Json.Serialization;

namespace EvdaVo.HydraTION.Services;

/// <summary>
/// System.Text.Json leaves MessageKey and MessageArgs out of serialized output; the last five
/// parameters are optional and default to null or false.
/// </summary>
public sealed record QueueItemSnapshot(
    string Id,
    int Position,
    QueueKind Kind,
    string SessionName,
    string SessionDirectory,
    string Artist,
    string Title,
    string Duration,
    string SpotifyId,
    QueueState State,
    string Peer,
    double Progress,
    string TransferState,
    string Message,
    DateTimeOffset AddedAtUtc,
    DateTimeOffset? StartedAtUtc,
    DateTimeOffset? FinishedAtUtc,
    string FileName,
    string ReplacesPrefix,
    MetadataState Metadata,
    string MetadataMessage,
    string? WaitCause = null,
    int? TransferFailedQ = null,
    [property: JsonIgnore] string? MessageKey = null,
    [property: JsonIgnore] IReadOnlyDictionary<string, object?>? MessageArgs = null,
    bool Restoring = false);
