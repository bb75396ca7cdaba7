/*
 * Chooses the trash for the running platform: macOS gets MacSystemTrash, and every other platform
 * gets NoSystemTrash.
 */
namespace EvdaVo.HydraTION.Services;

public enum TrashOutcome
{
    Trashed,
    AlreadyGone,
    Refused,
    NoTrash,
    Failed,
}

public sealed record TrashResult(TrashOutcome Outcome, string? TrashedPath = null, string? Error = null);

public static class SystemTrash
{
    public static ISystemTrash ForCurrentPlatform()
    {
        if (OperatingSystem.IsMacOS()) return new MacSystemTrash();
        return new NoSystemTrash();
    }
}
