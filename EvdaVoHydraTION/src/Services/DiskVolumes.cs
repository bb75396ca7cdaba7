/*
 * Names the disk volume that holds a path, so that the download queue can mark a whole volume
 * after a "no space" write failure. The key is the root directory of the mounted drive whose root
 * is the longest prefix of the full path; when no drive can be listed or none matches, the path
 * root stands in for the volume.
 */
namespace EvdaVo.HydraTION.Services;

public static class DiskVolumes
{
    /// <summary>
    /// Example: with drives mounted at "/" and "/mnt/music", "/mnt/music/2024/a.flac" gives
    /// "/mnt/music" and "/home/u/a.flac" gives "/".
    /// </summary>
    public static string KeyOf(string path)
    {
        var full = Path.GetFullPath(path);
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        string? best = null;
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                var root = drive.RootDirectory.FullName;
                var under = string.Equals(full, root.TrimEnd(Path.DirectorySeparatorChar), comparison)
                    || full.StartsWith(root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar, comparison);
                if (under && (best is null || root.Length > best.Length))
                    best = root;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The drive list cannot be read; the path root below is the fallback.
        }

        return best ?? Path.GetPathRoot(full) ?? full;
    }
}
