/*
 * Folders of other programs that must never be chosen as a working folder. RekordboxDataDirectories
 * lists where the DJ software keeps its own database and settings under a home directory.
 */
namespace EvdaVo.HydraTION.Paths;

public static class SystemFolderList
{
    public static IReadOnlyList<string> RekordboxDataDirectories(string home) =>
    [
        Path.Combine(home, "Library", "Pioneer"),
        Path.Combine(home, "Library", "Application Support", "Pioneer"),
        Path.Combine(home, "AppData", "Roaming", "Pioneer"),
    ];
}
