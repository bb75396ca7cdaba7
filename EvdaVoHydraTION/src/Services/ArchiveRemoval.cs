/*
 * Result types for removing tracks: a removal outcome, an export-copy removal record, and
 * exceptions for failed removals and locked audio files.
 */
namespace EvdaVo.HydraTION.Services;

public sealed record RemovalOutcome(RemovalResult Result, string? Detail = null, string? FailedPath = null)
{
    /// <summary>
    /// Only Trashed and Deleted count as success, and every other result is not Ok.
    /// </summary>
    public bool Ok => Result is RemovalResult.Trashed or RemovalResult.Deleted;
}

public sealed record ExportCopyRemoval(RemovalResult Result, string Code, bool MayOrphanRekordboxEntry);

public sealed class AudioRemovalFailedException : Exception
{
    public AudioRemovalFailedException(RemovalKind kind, string? file, int fileCount, string? detail)
        : base(detail ?? "audio_remove_failed") => (Kind, File, FileCount) = (kind, file, fileCount);
    public RemovalKind Kind { get; }
    public string? File { get; }
    public int FileCount { get; }
}

public sealed class AudioLockedException : Exception
{
    public AudioLockedException(IReadOnlyList<string> files) : base("audio_locked") => Files = files;
    public IReadOnlyList<string> Files { get; }
}
