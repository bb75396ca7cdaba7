/*
 * Clamp keeps requested counts within 1..5, e.g. 9 becomes 5.
 */
namespace EvdaVo.HydraTION.Data;

public static class TargetFilesPerTrack
{
    public const int Default = 1;
    public const int Max = 5;

    public static int Clamp(int requested) => Math.Clamp(requested, 1, Max);
}
