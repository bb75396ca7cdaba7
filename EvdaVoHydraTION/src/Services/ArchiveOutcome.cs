/*
 * Summarizes per-file archive results: a count for each result, and incompleteness whenever any
 * file Failed or hit an Error.
 */
namespace EvdaVo.HydraTION.Services;

public sealed record ArchiveOutcome(IReadOnlyList<ArchiveFileOutcome> Files)
{
    public int Count(ArchiveFileResult result) => Files.Count(f => f.Result == result);

    public bool Incomplete => Files.Any(f => f.Result is ArchiveFileResult.Failed or ArchiveFileResult.Error);
}
