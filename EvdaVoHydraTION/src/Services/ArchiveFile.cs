/*
 * Records that describe a file to archive and what happened to it.
 */
namespace EvdaVo.HydraTION.Services;

public sealed record ArchiveFile(string Path, long Size, DateTime ModifiedUtc, bool PermanentConfirmed = false);

public sealed record ArchiveFileOutcome(string Path, ArchiveFileResult Result, string? TrashedPath = null, string? Detail = null);
