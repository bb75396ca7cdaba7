/*
 * Values of the audio removal journal. RemovalKind names the operation that planned a file row;
 * its member names are written to file_operations.kind and read back by name, so they must not be
 * renamed. RemovalResult is the outcome of one removal or move, ArchiveFileResult the outcome for
 * one file of an archived session, and LockChange what a lock or unlock request did.
 */
namespace EvdaVo.HydraTION.Services;

public enum RemovalKind
{
    FileDelete,
    PhantomDelete,
    ManualPhantom,
    Phantomization,
    Rejection,
    AlternativeTake,
    AlternativeDrop,
    RescueReplaceSwap,
    RescueDecline,
    ReplaceApplyRename,
    ReplaceDecline,
    OrphanNamingSweep,
    StaleByPattern,
    TransferCopy,
    TransferFinalDelete,
    ArchiveSession,
    ArchiveSweep,
    ExportOwnCopy,
    PrefixRename,
    PrefixRevert,
    StripRename,
    StripRecord,
    Manager,
}

public enum RemovalResult
{
    Trashed,
    Deleted,
    Removed,
    Missing,
    SkippedLocked,
    Failed,
}

public enum ArchiveFileResult
{
    Trashed,
    DeletedPermanently,
    Missing,
    KeptLocked,
    KeptChanged,
    Aborted,
    Failed,
    Error,
}

public enum LockChange
{
    Locked,
    Unlocked,
    Unchanged,
    Busy,
}
