/*
 * Turns a path into a comparison key: the absolute path with existing links resolved, in Unicode
 * form C, and lowercased by default on macOS and Windows.
 */
using System;
using System.IO;
using System.Text;

namespace EvdaVo.HydraTION.Export;

public static class ExportLocation
{
    public static bool DefaultCaseInsensitive =>
        OperatingSystem.IsMacOS() || OperatingSystem.IsWindows();

    public static string Normalize(string path, bool? caseInsensitive = null)
    {
        var full = ResolveLinks(Path.GetFullPath(path)).Normalize(NormalizationForm.FormC);
        return (caseInsensitive ?? DefaultCaseInsensitive) ? full.ToLowerInvariant() : full;
    }

    /// <summary>
    /// Walks the path from its root one component at a time, and appends the rest unresolved at the
    /// first component that doesn't exist. Link targets are resolved recursively, and nesting
    /// deeper than 16 throws IOException. For example, with /a/l linking to /x, /a/l/b becomes
    /// /x/b.
    /// </summary>
    private static string ResolveLinks(string full, int depth = 0)
    {
        if (depth > 16) throw new IOException("zbyt głęboka pętla dowiązań");
        var root = Path.GetPathRoot(full) ?? "";
        var current = root;
        var tail = full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < tail.Length; i++)
        {
            var next = Path.Combine(current, tail[i]);
            var node = Directory.Exists(next) ? (FileSystemInfo)new DirectoryInfo(next) : new FileInfo(next);
            if (!node.Exists) return Path.Combine([next, .. tail[(i + 1)..]]);
            var target = node.LinkTarget == null ? null : node.ResolveLinkTarget(true);
            current = target == null ? next : ResolveLinks(Path.GetFullPath(target.FullName), depth + 1);
        }
        return current;
    }
}
