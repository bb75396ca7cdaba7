/*
 * Immutable record of one failed disk write, with its cause, exception, source and pause counts.
 */
namespace EvdaVo.HydraTION.Services;

public sealed record DiskWriteFailure(
    DiskPauseCause Cause,
    Exception Error,
    string Source,
    bool NewPause,
    int FailuresAfterResume);
