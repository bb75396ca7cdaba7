using System.Diagnostics;

namespace EvdaVo.HydraTION.Metadata;

/// <summary>
/// Uruchamianie skryptów analizy z Resources (zob. AnalysisServer, MetadataService).
/// </summary>
public static class AnalysisProcess
{
    private const string SystemBin = "/usr/bin";
    private const string FinderPath = "/usr/bin:/bin:/usr/sbin:/sbin";

    /// <summary>
    /// Przygotowuje uruchomienie skryptu Pythona: bez tworzenia <c>__pycache__</c>
    /// i z PATH uzupełnionym o katalogi narzędzi.
    /// </summary>
    public static void RunPythonFromResources(ProcessStartInfo psi)
    {
        // Keeps the Resources directory free of __pycache__ files written next to the scripts.
        psi.Environment["PYTHONDONTWRITEBYTECODE"] = "1";
        UseToolPath(psi);
    }

    /// <summary>
    /// Na macOS uzupełnia PATH o katalogi Homebrew, wstawiane przed /usr/bin, żeby
    /// narzędzia z Homebrew miały pierwszeństwo przed systemowymi.
    /// </summary>
    public static void UseToolPath(ProcessStartInfo psi)
    {
        psi.Environment["PATH"] = ToolPath(
            psi.Environment.TryGetValue("PATH", out var current) ? current : null,
            OperatingSystem.IsMacOS());
    }

    public static string? ToolPath(string? current, bool macOS)
    {
        // Outside macOS the PATH is returned unchanged, including null.
        if (!macOS)
            return current;

        // An empty or whitespace PATH falls back to the minimal system list. Empty segments are
        // dropped, so "::" never yields an empty entry.
        var entries = (string.IsNullOrWhiteSpace(current) ? FinderPath : current)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .ToList();
        foreach (var homebrew in HomebrewDirectories)
        {
            var systemIndex = entries.IndexOf(SystemBin);
            // Each Homebrew directory is moved in front of /usr/bin only when it is missing or
            // sits after it; one already ahead is left alone. Example:
            // "/usr/bin:/opt/homebrew/bin" becomes "/opt/homebrew/bin:/usr/bin", then
            // "/usr/local/bin" is inserted before /usr/bin too, giving
            // "/opt/homebrew/bin:/usr/local/bin:/usr/bin".
            var homebrewIndex = entries.IndexOf(homebrew);
            if (homebrewIndex >= 0 && (systemIndex < 0 || homebrewIndex < systemIndex))
                continue;
            if (homebrewIndex >= 0)
                entries.RemoveAt(homebrewIndex);

            // The index is looked up again because removing the Homebrew entry may have shifted
            // /usr/bin one place left.
            systemIndex = entries.IndexOf(SystemBin);
            // With no /usr/bin in the list, the Homebrew directory goes at the end, so existing
            // entries keep their precedence.
            if (systemIndex < 0)
                entries.Add(homebrew);
            else
                entries.Insert(systemIndex, homebrew);
        }
        return string.Join(Path.PathSeparator, entries);
    }

    /// <summary>
    /// Na macOS /usr/bin/python3 bywa samym stubem Command Line Tools: zamiast
    /// wykonać skrypt, proponuje instalację narzędzi. Wykrywamy to, zanim odpalimy.
    /// </summary>
    public static bool IsCommandLineToolsStub(string pythonPath)
        => OperatingSystem.IsMacOS()
           && (pythonPath == "/usr/bin/python3" || pythonPath == "/usr/bin/python")
           && !CommandLineToolsInstalled();

    /// <summary>
    /// Not synchronised; concurrent first calls may each run xcode-select, which only repeats the
    /// check.
    /// </summary>
    private static bool _commandLineToolsSeen; // raz wykryte w procesie — nie odpytujemy narzędzi przy każdym uruchomieniu

    private static bool CommandLineToolsInstalled()
    {
        if (_commandLineToolsSeen)
            return true;
        try
        {
            var psi = new ProcessStartInfo("/usr/bin/xcode-select", ["-p"])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            using var p = Process.Start(psi);
            if (p is null)
                return false;
            // A hung xcode-select would otherwise block the caller; after 5 s it is killed and
            // treated as "not installed".
            if (!p.WaitForExit(TimeSpan.FromSeconds(5)))
            {
                p.Kill();
                return false;
            }
            // Only a successful result is remembered. A failed or timed-out check is retried on
            // the next call.
            return _commandLineToolsSeen = p.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    private static readonly string[] HomebrewDirectories = ["/opt/homebrew/bin", "/usr/local/bin"];
}
