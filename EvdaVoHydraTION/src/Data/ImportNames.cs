/*
 * Names for a session created from an imported CSV: SessionName makes the given name safe for a
 * folder (trimmed, characters not allowed in file names replaced), and SessionFolder prefixes it
 * with the import date, the same "yyyy-MM-dd_name" form download sessions use.
 */
using System.Globalization;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Data;

public static class ImportNames
{
    public static string SessionName(string name) => DownloaderPaths.SafeFileName((name ?? "").Trim());

    public static string SessionFolder(DateOnly date, string sessionName)
        => $"{date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}_{sessionName}";
}
