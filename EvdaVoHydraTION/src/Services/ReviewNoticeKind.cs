/*
 * What a review notice reports: a database row reconciled with its sidecar, a file name that
 * differs from its recorded state, a further file of one track left unrated, a sidecar mirror that
 * could not be written, or the database backup taken (or not) before the first review migration.
 */
namespace EvdaVo.HydraTION.Services;

public enum ReviewNoticeKind
{
    Reconciled,
    NameDiffers,
    SecondFileUnrated,
    MirrorFailed,
    BackupWritten,
    BackupFailed,
}
