/*
 * Queue entry kinds, download or metadata, and the states entries report.
 */
namespace EvdaVo.HydraTION.Services;

public enum QueueKind
{
    Download,
    Metadata,
}

public enum QueueState
{
    Pending,
    Searching,
    WaitingSlot,
    Downloading,
    Downloaded,
    NotFound,
    Skipped,
    Cancelled,
    Failed,
}
