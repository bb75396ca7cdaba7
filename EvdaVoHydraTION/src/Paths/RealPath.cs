/*
 * Resolves an existing path to its real location by following every symbolic link along it,
 * component by component. Returns null when the path, or the target of one of its links, does not
 * exist; linked tells whether any link was followed.
 */
namespace EvdaVo.HydraTION.Paths;

public static class RealPath
{
    public static string? Resolve(string path, out bool linked)
    {
        linked = false;
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full) ?? "";
        var current = root;
        foreach (var part in full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            FileSystemInfo info = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
            if (!info.Exists) return null;
            if (info.LinkTarget is null) continue;
            var target = info.ResolveLinkTarget(returnFinalTarget: true);
            if (target is null || !target.Exists) return null;
            linked = true;
            current = Path.GetFullPath(target.FullName);
        }
        return current;
    }
}
