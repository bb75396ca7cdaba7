/*
 * Holds a manual attach result and its two-second duration tolerance.
 */
namespace EvdaVo.HydraTION.Data;

public sealed record ManualAttachResult(bool Blocked, string BlockReason, string? Warning, long? SourceId);

public static class ManualAttachmentService
{
    public static readonly TimeSpan DurationTolerance = TimeSpan.FromSeconds(2);
}
