/*
 * Computes BPM and musical key for a local audio file. FetchAsync first uses the analyzer service
 * when it reports itself available. It falls back to running analyze_audio.py with a venv Python
 * under the home directory when the service is not ready, or when it fails with one of the caught
 * errors and the script is installed. The script's JSON output is mapped to a fragment with a
 * rounded BPM and a confidence taken from key strength. A missing file returns null. No usable
 * engine raises InvalidOperationException.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Metadata;

/// <summary>
/// Analiza audio lokalnie (BPM, tonacja). Preferowany silnik: meldalix-analyzer
/// (essentia + librosa + fusionowanie cech). Gdy usługa jest niedostępna lub zawiedzie — fallback na
/// venv z essentia i skrypt analyze_audio.py.
/// </summary>
public sealed class LocalAnalysisMetadataProvider : IMetadataProvider
{
    public string Name => "local";

    /// <summary>Folder danych HydraTION — tu venv z essentia.</summary>
    public static string HomeDirectory =>
        Environment.GetEnvironmentVariable("HYDRATION_HOME")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".hydration");

    /// <summary>Interpreter Pythona z venv-a (ścieżka różni się między Unix i Windows).</summary>
    public static string VenvPython(string homeDirectory) => OperatingSystem.IsWindows()
        ? Path.Combine(homeDirectory, "venv", "Scripts", "python.exe")
        : Path.Combine(homeDirectory, "venv", "bin", "python");

    /// <summary>Ścieżka pythona w katalogu domowym HydraTION.</summary>
    public string PythonPath => VenvPython(HomeDirectory);

    /// <summary>
    /// Path.Combine throws on a null analysisRoot, so this property is only read after LegacyReady
    /// has checked the root.
    /// </summary>
    public string ScriptPath => Path.Combine(analysisRoot, "tools", "analyze_audio.py");

    /// <summary>Usługa analizy albo fallback-silnik (venv + skrypt) jest gotowy — analiza lokalna w ogóle działa.</summary>
    public bool IsInstalled => AnalyzerReady() || LegacyReady();

    /// <summary>
    /// A null root disables the script fallback.
    /// </summary>
    private readonly string? analysisRoot;
    /// <summary>
    /// A null analyzer disables the service path.
    /// </summary>
    private readonly MeldalixAnalyzer? analyzer;

    public LocalAnalysisMetadataProvider(string? analysisRoot, MeldalixAnalyzer? analyzer = null)
    {
        this.analysisRoot = analysisRoot;
        this.analyzer = analyzer;
    }

    public async Task<MetadataFragment?> FetchAsync(MetadataQuery query, CancellationToken ct)
    {
        // A missing or empty path returns null instead of throwing.
        if (string.IsNullOrEmpty(query.FilePath) || !File.Exists(query.FilePath)) return null;

        // preferowany silnik — usługa meldalix-analyzer (essentia + fusion); jej błąd/niedostępność
        // spada na lokalny skrypt niżej, żeby nie zablokować pracy
        if (AnalyzerReady())
        {
            // The filter catches the four listed types only while ct is not cancelled. A caller's
            // cancellation therefore propagates, but a TaskCanceledException without cancellation,
            // such as an HTTP timeout, falls back to the script.
            try
            {
                // AnalyzerReady returns false for a null analyzer, so analyzer is non-null here.
                using var doc = await analyzer!.AnalyzeAsync(query.FilePath, ct);
                return MeldalixAnalyzer.MapToFragment(doc.RootElement);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException
                                                       or System.Net.Http.HttpRequestException
                                                       or TaskCanceledException && !ct.IsCancellationRequested)
            {
                // Without the script fallback, the service error is rethrown as
                // InvalidOperationException with the original as the inner exception.
                if (!LegacyReady()) throw new InvalidOperationException(ex.Message, ex);
            }
        }

        // Reached when the service is not ready, or when it failed and the script is available.
        if (!LegacyReady())
            throw new InvalidOperationException(
                "Analiza lokalna niezainstalowana — brak meldalix-analyzer (to-cloud-services) i brak venv z essentia " +
                "(tools/setup-analysis.sh albo „Zainstaluj” w dashboardzie).");

        // fallback — venv z essentia i skrypt analizy
        var psi = new System.Diagnostics.ProcessStartInfo(PythonPath)
        {
            ArgumentList = { ScriptPath, query.FilePath },
        };
        AnalysisProcess.RunPythonFromResources(psi);

        ExternalProcessResult res = await ExternalProcess.RunAsync(psi, ct);

        // The message carries only the last non-empty line of stderr.
        if (res.ExitCode != 0)
            throw new InvalidOperationException($"analyze_audio.py zakończył się kodem {res.ExitCode}: {LastLine(res.Stderr)}");

        using var doc2 = JsonDocument.Parse(res.Stdout);
        var root = doc2.RootElement;
        // An "error" property in the output is raised as an exception even when the exit code was
        // 0.
        if (root.TryGetProperty("error", out var err)) throw new InvalidOperationException(err.GetString());

        // The properties "bpm" and "key" are required; if either is absent, GetProperty throws.
        double bpm = root.GetProperty("bpm").GetDouble();
        string key = root.GetProperty("key").GetString()!;
        double? strength = root.TryGetProperty("key_strength", out var ks) ? ks.GetDouble() : null;

        // BPM is rounded to 0.1, so 128.04 becomes 128.0. Confidence is key strength clamped to
        // 0–1 and rounded to two places, so 1.13 becomes 1.0 and 0.876 becomes 0.88. Strength in
        // Match uses invariant culture, so it always has a decimal point.
        return new MetadataFragment(
            Genres: null,
            Styles: null,
            Bpm: Math.Round(bpm, 1),
            Key: key,
            Label: null,
            CatalogNumber: null,
            Year: null,
            Album: null,
            Country: null,
            Url: null,
            Match: $"essentia, key strength {strength?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}",
            Confidence: strength is null ? null : Math.Round(Math.Clamp(strength.Value, 0, 1), 2));
    }

    /// <summary>
    /// Returns "" when stderr is empty or contains only newlines.
    /// </summary>
    private static string LastLine(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim() ?? "";

    /// <summary>
    /// The null check runs first so that ScriptPath is never built from a null root.
    /// </summary>
    bool LegacyReady() => analysisRoot is not null && File.Exists(PythonPath) && File.Exists(ScriptPath);

    private bool AnalyzerReady()
    {
        if (analyzer is null) return false;
        var status = analyzer.Availability(null);
        // The service counts as ready unless its mode is "off", and only if it is available
        // locally or a cloud endpoint is configured.
        return status.Mode != "off" && (status.LocalAvailable || status.CloudConfigured);
    }
}
