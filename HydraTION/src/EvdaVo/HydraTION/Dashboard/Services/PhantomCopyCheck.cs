/*
 * Decides whether an exported track may lose its session audio: the export must still hold a
 * ready copy outside the quarantine folder whose audio stream matches one of the session's files.
 * Ready when one does, Missing when no such copy is on disk, OtherVersion when copies exist but
 * none carries the same audio. Only audio-stream hashes are compared, so differing tags do not
 * count as another version.
 */
using EvdaVo.HydraTION.Export;

namespace EvdaVo.HydraTION.Dashboard.Services;

public enum PhantomCopy
{
    Ready,
    Missing,
    OtherVersion,
}

public static class PhantomCopyCheck
{
    /// <summary>
    /// A ready path inside quarantineRoot is not counted as a copy, because it would go with the
    /// session's files; a session file whose hash cannot be computed matches nothing.
    /// </summary>
    public static PhantomCopy Check(IReadOnlyList<string> files, IReadOnlyList<string> readyPaths, string quarantineRoot)
    {
        var root = Path.GetFullPath(quarantineRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var copies = readyPaths.Where(p => File.Exists(p)
            && !Path.GetFullPath(p).StartsWith(root, StringComparison.Ordinal)).ToList();
        if (copies.Count == 0) return PhantomCopy.Missing;
        var sources = files.Select(f => AudioStreamHash.Compute(f)).Where(h => h.Ok).Select(h => h.Hash).ToHashSet();
        return copies.Any(c => AudioStreamHash.Compute(c) is { Ok: true } h && sources.Contains(h.Hash))
            ? PhantomCopy.Ready
            : PhantomCopy.OtherVersion;
    }
}
