/*
 * Builds start info, without starting anything, that runs explorer.exe from the Windows folder on
 * one quoted directory whose trailing separator has been trimmed.
 */
using System.Diagnostics;
using System.IO;

namespace EvdaVo.HydraTION.Dashboard.Services;

public static class FolderReveal
{
    public static ProcessStartInfo Explorer(string directory)
        => new(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), "explorer.exe"))
        {
            UseShellExecute = false,
            Arguments = "\"" + System.IO.Path.TrimEndingDirectorySeparator(directory) + "\""
        };
}
