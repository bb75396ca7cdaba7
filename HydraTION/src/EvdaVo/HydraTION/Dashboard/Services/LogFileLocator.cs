/*
 * Builds the dashboard log path under the install root read through the env lookup, plus a display
 * form with the home directory shown as ~. An unset or empty root gives a result with no paths and
 * both flags false.
 */
using System.IO;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Where the Dashboard host writes its log, and whether the OS can
/// reveal it.
/// </summary>
public sealed record LogFileInfo(
    /// <summary>Absolute path, or null with no install root.</summary>
    string? Path,
    /// <summary><see cref="Path"/> with the home directory folded to <c>~</c>.</summary>
    string? DisplayPath,
    /// <summary>True when the file exists.</summary>
    bool Exists,
    /// <summary>macOS only.</summary>
    bool CanReveal,
    /// <summary>Size in bytes when the file exists.</summary>
    long? Size = null);

public static class LogFileLocator
{
    public static LogFileInfo Resolve(
        System.Func<string, string?> env, string? homeDirectory, bool isMacOS)
    {
        var root = env("HYDRATION_ROOT");
        if (string.IsNullOrEmpty(root))
        {
            return new(null, null, false, false);
        }

        // GetFullPath resolves a relative root against the current directory.
        var path = Path.GetFullPath(Path.Combine(root, "logs", "dashboard.log"));
        var home = homeDirectory?.TrimEnd(Path.DirectorySeparatorChar) ?? "";
        // The trailing separator stops /Users/al from matching /Users/alice; for example, home
        // /Users/al and path /Users/al/h/logs/dashboard.log display as ~/h/logs/dashboard.log.
        var display = home.Length > 0
            && path.StartsWith(home + Path.DirectorySeparatorChar, System.StringComparison.Ordinal)
                ? "~" + path[home.Length..]
                : path;
        var file = new FileInfo(path);
        return new(path, display, file.Exists, isMacOS, file.Exists ? file.Length : null);
    }
}
