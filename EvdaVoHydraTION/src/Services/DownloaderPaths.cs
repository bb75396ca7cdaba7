/*
 * Names and places the downloader uses on disk. SafeFileName replaces every character that is not
 * allowed in a file name on any supported system with an underscore, keeping everything else,
 * spaces included. TrackBaseName is the base name of a track's files, "{Artist} - {Title}" (only
 * the title when there is no artist), made safe the same way. ResolveDatabasePath gives the
 * default database file under the user's local application data folder, creating that folder.
 * AnalysisFilesProblem tells which of the local analysis files are missing under an analysis root.
 */
namespace EvdaVo.HydraTION.Services;

public static class DownloaderPaths
{
    public const string DatabaseFileName = "downloader.sqlite";

    private static readonly char[] Invalid =
        ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    public static string SafeFileName(string name)
    {
        var chars = (name ?? "").ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (char.IsControl(chars[i]) || Array.IndexOf(Invalid, chars[i]) >= 0)
                chars[i] = '_';
        }
        return new string(chars);
    }

    public static string TrackBaseName(string artist, string title)
        => SafeFileName(string.IsNullOrWhiteSpace(artist)
            ? (title ?? "").Trim()
            : $"{artist.Trim()} - {(title ?? "").Trim()}");

    /// <summary>
    /// Null when the analysis root holds the analyzer folder (to-cloud-services) and the legacy
    /// script (tools/analyze_audio.py); otherwise a message naming what is missing.
    /// </summary>
    public static string? AnalysisFilesProblem(string analysisRoot)
    {
        var missing = new[]
        {
            Path.Combine(analysisRoot, "to-cloud-services"),
            Path.Combine(analysisRoot, "tools", "analyze_audio.py"),
        }.Where(p => !Directory.Exists(p) && !File.Exists(p)).ToList();
        return missing.Count == 0 ? null : "brak plików analizy: " + string.Join(", ", missing);
    }

    public static string ResolveDatabasePath()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvdaVo.HydraTION");
        // SQLite creates the file but not its folder.
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, DatabaseFileName);
    }
}
