/*
 * Why the download queue paused for the disk: the volume is full, or writing to the target folder
 * was refused.
 */
namespace EvdaVo.HydraTION.Services;

public enum DiskPauseCause
{
    NoSpace,
    WriteDenied,
}
