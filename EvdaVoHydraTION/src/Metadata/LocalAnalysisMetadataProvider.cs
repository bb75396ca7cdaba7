/*
 * Reads tempo and key from the audio file itself, trying the analyzer first and falling back to a
 * Python script run from the installed venv. FetchAsync chooses the engine and decides, by failure
 * kind, whether to rethrow or fall back. Each script run is reported through LegacyResult. The
 * script's JSON output becomes a MetadataFragment with rounded tempo and clamped key confidence.
 */
using System.Diagnostics;
using System.Text.Json;

using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION;

namespace EvdaVo.HydraTION.Metadata;

/// <summary>
/// Detección de tempo y tonalidad sobre el mismo archivo mediante el analizador o, como
/// respaldo, el script de Essentia.
/// </summary>
public sealed class LocalAnalysisMetadataProvider(string analysisRoot, MeldalixAnalyzer? analyzer = null) : IMetadataProvider
{
    public string Name => "local";

    /// <summary>$HOME/.hydration — contiene el entorno de Python instalado junto al tarball.</summary>
    public static string HomeDirectory =>
        Environment.GetEnvironmentVariable("HYDRATION_HOME")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".hydration");

    /// <summary>
    /// The venv layout differs by OS: Scripts\python.exe on Windows, bin/python elsewhere.
    /// </summary>
    public static string VenvPython(string homeDirectory) => OperatingSystem.IsWindows()
        ? Path.Combine(homeDirectory, "venv", "Scripts", "python.exe")
        : Path.Combine(homeDirectory, "venv", "bin", "python");

    /// <summary>El Python del venv que ha creado el instalador — nada de %PATH%.</summary>
    public string PythonPath => VenvPython(HomeDirectory);

    /// <summary>El script que viaja junto al tarball — versionado con el mismo proyecto, sin copia inline.</summary>
    public string ScriptPath => Path.Combine(analysisRoot, "tools", "analyze_audio.py");

    /// <summary>
    /// True when either engine can run; FetchAsync checks each one again at call time.
    /// </summary>
    public bool IsInstalled => AnalyzerReady() || LegacyReady();

    // En cuanto hay un motor que contesta, Windows y Linux se ven igual: la ruta no cambia.
    // Con ambos listos manda el binario; el script queda como plan B si el binario falla.
    private bool LegacyReady() => File.Exists(PythonPath) && File.Exists(ScriptPath);

    private bool AnalyzerReady()
    {
        if (analyzer == null) return false;
        var status = analyzer.Availability();
        // The analyzer counts only when its mode is not "off" and it can run locally or has a
        // cloud configuration.
        return status.Mode != "off" && (status.LocalAvailable || status.CloudConfigured);
    }

    public async Task<MetadataFragment?> FetchAsync(MetadataQuery query, CancellationToken ct)
    {
        // A missing or empty path returns null, which MetadataService records as "NoMatch" rather
        // than "Error".
        if (string.IsNullOrEmpty(query.FilePath) || !File.Exists(query.FilePath)) return null;

        // Kept so that, if the script also fails, both messages are reported together.
        AnalysisFileException? fileFault = null;

        if (AnalyzerReady())
        {
            try
            {
                // The report is disposed when this block ends, so mapping has to finish inside it.
                using var report = await analyzer!.AnalyzeAsync(query.FilePath, ct);
                return MeldalixAnalyzer.MapToFragment(report.RootElement);
            }
            catch (AnalysisFileException ex)
            {
                // Error del archivo, no del motor: Essentia probablemente habría dicho igual.
                if (!LegacyReady()) throw;
                // The file was rejected but the script is available: remember the fault and try
                // the script.
                fileFault = ex;
            }
            catch (Exception ex) when ((ex is InvalidOperationException or IOException
                                           or HttpRequestException or TaskCanceledException)
                                       && !ct.IsCancellationRequested)
            {
                // Motor caído de verdad: con plan B se sigue, sin él el error es el del binario.
                if (!LegacyReady()) throw new InvalidOperationException(ex.Message, ex);
            }
        }

        // Reached when the analyzer is not ready or failed while the script was available; without
        // the script the message key depends on the OS.
        if (!LegacyReady())
            throw DomainError.Of(m => new InvalidOperationException(m),
                OperatingSystem.IsWindows()
                    ? "msg.err.analysis_needs_tools"
                    : "msg.err.analysis_not_installed");

        // Plan B: el script de Essentia sobre el mismo archivo.
        try
        {
            // A script success is reported to LegacyResult as null.
            var fragment = await RunLegacyAsync(query.FilePath, ct);
            NotifyLegacy(null);
            return fragment;
        }
        catch (Exception ex) when (fileFault != null && ex is not OperationCanceledException)
        {
            // Both engines rejected the file; the combined error keeps the analyzer's file path
            // and carries both messages.
            var both = DomainError.Of(m => new AnalysisFileException(m, fileFault.FilePath),
                "msg.err.analysis_local_failed_both", ("detail", fileFault.Message), ("legacy_detail", ex.Message));
            NotifyLegacy(both);
            throw both;
        }
        catch (Exception ex) when (NotifyLegacy(ex))
        {
            throw;   // nunca se llega aquí: NotifyLegacy devuelve false. Existe para el rastro.
        }
    }

    // Resultado de cada ejecución del script de respaldo: null si fue bien, la excepción si falló.
    public Action<Exception?>? LegacyResult { get; set; }

    /// <summary>
    /// Used as an exception filter: returning false lets the original exception propagate unchanged
    /// while the callback still sees it. Exceptions thrown by the callback are swallowed so they
    /// never replace the analysis error.
    /// </summary>
    private bool NotifyLegacy(Exception? ex)
    {
        try { LegacyResult?.Invoke(ex); } catch (Exception) { }
        return false;
    }

    private async Task<MetadataFragment?> RunLegacyAsync(string filePath, CancellationToken ct)
    {
        // ArgumentList passes the script and the audio path as separate arguments, so spaces in
        // the path need no quoting.
        var psi = new ProcessStartInfo(PythonPath) { ArgumentList = { ScriptPath, filePath } };
        AnalysisProcess.RunPythonFromResources(psi);

        var result = await ExternalProcess.RunAsync(psi, ct);
        if (result.ExitCode != 0) throw ScriptFailed(result.ExitCode, result.Stderr);

        // Stdout must hold one JSON object; text that does not parse throws JsonException, which
        // the catch handlers in FetchAsync treat like any other script failure.
        using var doc = JsonDocument.Parse(result.Stdout);
        var root = doc.RootElement;
        // An "error" property means the script ran but reports a problem; with no text in it, a
        // separate message key is used.
        if (root.TryGetProperty("error", out var err))
        {
            var msg = err.GetString();
            throw msg != null
                ? DomainError.Of(m => new AnalysisIndistinctException(m), "msg.err.analysis_script_error", ("detail", msg))
                : DomainError.Of(m => new AnalysisIndistinctException(m), "msg.err.analysis_script_error_no_text");
        }

        // "bpm" and "key" are required; GetProperty throws if either is missing, while
        // "key_strength" is optional.
        var bpm = root.GetProperty("bpm").GetDouble();
        var key = root.GetProperty("key").GetString()!;
        double? strength = root.TryGetProperty("key_strength", out var ks) ? ks.GetDouble() : null;

        // Example: bpm 127.96 becomes 128.0, strength 1.08 is clamped to 1.0 and 0.734 rounds to
        // 0.73. With no strength the provenance ends in an empty number, because null formats as
        // "".
        return new MetadataFragment(
            Bpm: Math.Round(bpm, 1),
            Key: key,
            Match: $"essentia, key strength {strength:0.00}",
            Confidence: strength is null
                ? null   // antes llegaba 0.00 aun sin dato, y eso contaba como decisión confiada
                : Math.Round(Math.Clamp(strength.Value, 0.0, 1.0), 2));
    }

    /// <summary>Con stderr vacío el error lleva solo el código de salida: no avisamos con un error
    /// en blanco. Con stderr, su última línea es el detalle.</summary>
    internal static AnalysisIndistinctException ScriptFailed(int exitCode, string stderr)
    {
        // Example: stderr "Traceback...\n  ...\nValueError: bad file\n" gives "ValueError: bad
        // file" as the detail.
        var detail = LastLine(stderr);
        return string.IsNullOrEmpty(detail)
            ? DomainError.Of(m => new AnalysisIndistinctException(m), "msg.err.analysis_script_failed_no_output",
                ("exit_code", exitCode))
            : DomainError.Of(m => new AnalysisIndistinctException(m), "msg.err.analysis_script_failed",
                ("exit_code", exitCode), ("detail", detail));
    }

    /// <summary>
    /// Empty lines are dropped and a trailing '\r' is removed by Trim; empty or newline-only text
    /// gives "".
    /// </summary>
    private static string LastLine(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim() ?? "";
}
