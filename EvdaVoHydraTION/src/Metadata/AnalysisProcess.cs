/*
 * Prepares the environment of helper processes and tells real tool installations apart from
 * launcher placeholders. ToolPath builds a macOS PATH with the Homebrew directories before
 * /usr/bin. UseToolPath and RunPythonFromResources apply that PATH to a ProcessStartInfo, and
 * AnalysisDecoder.FfmpegAvailable searches it. The stub checks reject Apple's and the Microsoft
 * Store's python launchers. HasWindowsAnalysisTools requires ffmpeg on PATH and a working NumPy
 * import, and caches the result per interpreter.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Metadata;

/// <summary>
/// Shared process environment and tool detection for the analysis helpers.
/// </summary>
public static class AnalysisProcess
{
    private const string SystemBin = "/usr/bin";
    private static readonly string[] HomebrewDirectories = ["/opt/homebrew/bin", "/usr/local/bin"];
    private const string FinderPath = "/usr/bin:/bin:/usr/sbin:/sbin";

    public static void RunPythonFromResources(ProcessStartInfo psi)
    {
        // Stops Python from writing .pyc files next to the scripts it runs.
        psi.Environment["PYTHONDONTWRITEBYTECODE"] = "1";
        UseToolPath(psi);
    }

    /// <summary>
    /// Homebrew binaries first, /usr/bin for everything else, so that child processes of
    /// the helper find a Homebrew-only ffmpeg.
    /// </summary>
    public static void UseToolPath(ProcessStartInfo psi)
        => psi.Environment["PATH"] = ToolPath(psi.Environment.TryGetValue("PATH", out var current) ? current : null,
            OperatingSystem.IsMacOS());

    /// <summary>On macOS puts the Homebrew directories before /usr/bin, starting from the Finder's default PATH when none is set. Elsewhere the inherited PATH is returned unchanged. Pure so the policy is testable without mutating the process environment.</summary>
    public static string? ToolPath(string? current, bool macOS)
    {
        // Off macOS the input is returned untouched, including null.
        if (!macOS) return current;
        // An empty or whitespace PATH starts from FinderPath, and empty entries are dropped.
        var path = (string.IsNullOrWhiteSpace(current) ? FinderPath : current)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).ToList();
        // Each Homebrew directory ends up just before /usr/bin: it is moved if it sat after
        // /usr/bin, and appended if /usr/bin is absent. Example: /usr/bin:/bin:/opt/homebrew/bin
        // becomes /opt/homebrew/bin:/usr/bin:/bin, and then /usr/local/bin is inserted to give
        // /opt/homebrew/bin:/usr/local/bin:/usr/bin:/bin.
        foreach (var directory in HomebrewDirectories)
        {
            var homebrew = path.IndexOf(SystemBin);
            var existing = path.IndexOf(directory);
            if (existing < 0 || homebrew >= 0 && existing >= homebrew)
            {
                if (existing >= 0) path.RemoveAt(existing);
                // Looked up again because removing an earlier entry shifts the index.
                homebrew = path.IndexOf(SystemBin);
                if (homebrew < 0) path.Add(directory);
                else path.Insert(homebrew, directory);
            }
        }
        return string.Join(Path.PathSeparator, path);
    }

    /// <summary>
    /// Apple's /usr/bin python3/python are shims that fail while the Command Line Tools
    /// are not installed.
    /// </summary>
    public static bool IsCommandLineToolsStub(string pythonPath)
        => OperatingSystem.IsMacOS() && pythonPath is "/usr/bin/python3" or "/usr/bin/python"
           && !CommandLineToolsInstalled();

    /// <summary>
    /// Only a positive answer is cached; after a negative one, every call runs xcode-select again.
    /// </summary>
    private static bool _commandLineToolsSeen;

    private static bool CommandLineToolsInstalled()
    {
        if (_commandLineToolsSeen) return true;
        try
        {
            var psi = new ProcessStartInfo("/usr/bin/xcode-select", "-p")
                { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            using var p = Process.Start(psi);
            if (p == null) return false;
            // A run longer than 5 seconds is killed and counted as not installed.
            if (!p.WaitForExit(TimeSpan.FromSeconds(5))) { p.Kill(); return false; }
            return _commandLineToolsSeen = p.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }

    /// <summary>
    /// A python in the Microsoft\WindowsApps directory is the Microsoft Store's
    /// app-execution alias unless a real installation left a PythonSoftwareFoundation
    /// package directory beside it.
    /// </summary>
    public static bool IsWindowsStoreStub(string pythonPath)
    {
        var dir = Path.GetDirectoryName(pythonPath);
        // Slashes of both kinds are treated alike, and the match ignores case.
        if (dir == null || !dir.Replace('/', '\\').EndsWith("\\Microsoft\\WindowsApps", StringComparison.OrdinalIgnoreCase))
            return false;
        // If the directory cannot be listed, the python is taken to be the stub.
        try { return !Directory.EnumerateDirectories(dir, "PythonSoftwareFoundation.*").Any(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }

    /// <summary>
    /// Whether NumPy imports in the given interpreter, cached per interpreter path: a
    /// success is kept, a failure is rechecked after 30 seconds.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (bool ready, long at)> _numpy = new();

    public static bool HasWindowsAnalysisTools(string pythonPath)
    {
        // Without ffmpeg.exe, .cmd or .bat in some PATH entry (surrounding quotes stripped), the
        // answer is false, and neither Python nor the cache is touched.
        if (!(Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(dir => new[] { "ffmpeg.exe", "ffmpeg.cmd", "ffmpeg.bat" }
                .Any(name => File.Exists(Path.Combine(dir.Trim('"'), name)))))
            return false;
        // Example: a failure cached at tick 100,000 is returned until tick 130,000; the next call
        // runs Python again.
        if (_numpy.TryGetValue(pythonPath, out var cached)
            && (cached.ready || Environment.TickCount64 - cached.at < 30_000))
            return cached.ready;
        var ready = false;
        try
        {
            var psi = new ProcessStartInfo(pythonPath, ["-c", "import numpy"]);
            RunPythonFromResources(psi);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // Blocks the calling thread for up to 20 s while the import runs.
            ready = ExternalProcess.RunAsync(psi, timeout.Token).GetAwaiter().GetResult().ExitCode == 0;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException or OperationCanceledException) { }
        // Start failures and timeouts are stored as not ready, stamped with the current tick.
        _numpy[pythonPath] = (ready, Environment.TickCount64);
        return ready;
    }
}
