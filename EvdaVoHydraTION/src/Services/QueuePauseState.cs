/*
 * Immutable record of why the queue paused, since when, and its target folder.
 */
namespace EvdaVo.HydraTION.Services;

public sealed record QueuePauseState(
    string Cause,
    DateTimeOffset SinceUtc,
    string ItemId,
    string TargetDirectory,
    int FailuresAfterResume);
