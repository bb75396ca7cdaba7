namespace EvdaVo.HydraTION.Services;

/// <summary>
/// Snapshot of a queued item.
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
    string MetadataMessage);

/// <summary>Event emitted by the engine for the UI/logging layer.</summary>
public sealed record EngineEvent(string Kind, string? Message = null, string? ItemId = null);

/// <summary>Result of an enqueue operation.</summary>
public sealed record EnqueueResult(string SessionDirectory, int Added, int Skipped, int Total);

/// <summary>Terminal => item is done and will not be retried by the engine.</summary>
public static class QueueStateExtensions
{
    /// <summary>
    /// Returns true for the five end states: Completed, Failed, Cancelled, InterventionNeeded and
    /// Skipped. Any other state, including one added to QueueState later, counts as not finished
    /// until it is listed here. InterventionNeeded and Skipped are final too, so an item waiting on
    /// the user is not retried automatically and stays put until acted on outside this check.
    /// </summary>
    public static bool IsFinal(this QueueState s) =>
        s == QueueState.Completed
        || s == QueueState.Failed
        || s == QueueState.Cancelled
        || s == QueueState.InterventionNeeded
        || s == QueueState.Skipped;
}

/// <summary>Metadata-enrichment work assigned by the download engine</summary>
public sealed record MetadataJob(
    string SessionDirectory,
    string FilePath,
    EvdaVo.HydraTION.Models.PlaylistTrack Track,
    string SidecarPath);
