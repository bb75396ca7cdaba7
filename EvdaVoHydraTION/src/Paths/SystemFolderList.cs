/*
 * Folders of other programs that must never be chosen as a working folder. Current lists the
 * operating system's own folders on this machine (the Windows, program and system folders on
 * Windows; the top-level system folders elsewhere). RekordboxDataDirectories lists where the DJ
 * software keeps its own database and settings under a home directory.
 */
namespace EvdaVo.HydraTION.Paths;

public static class SystemFolderList
{
    public static IReadOnlyList<string> Current()
    {
        if (OperatingSystem.IsWindows())
            return new[]
                {
                    Environment.SpecialFolder.Windows, Environment.SpecialFolder.System,
                    Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                    Environment.SpecialFolder.CommonApplicationData,
                }
                .Select(Environment.GetFolderPath).Where(p => p.Length > 0).Distinct().ToList();
        // The root itself, /tmp, /var, home and mount folders stay allowed: temporary and user
        // folders (on macOS /var/folders) lie below them.
        return ["/bin", "/boot", "/dev", "/etc", "/lib", "/lib64", "/proc", "/run", "/sbin", "/sys", "/usr",
            "/System", "/Library", "/Applications", "/private/etc", "/cores"];
    }

    public static IReadOnlyList<string> RekordboxDataDirectories(string home) =>
    [
        Path.Combine(home, "Library", "Pioneer"),
        Path.Combine(home, "Library", "Application Support", "Pioneer"),
        Path.Combine(home, "AppData", "Roaming", "Pioneer"),
    ];
}
