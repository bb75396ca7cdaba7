namespace EvdaVo.HydraTION.Models;

/// <summary>Ustawienia analizy BPM/klucza.
/// <para>Mode: "auto" | "local" | "cloud" | "off". Domyślnie "auto".</para>
/// <para>Cli (nadpisanie): opcjonalna ścieżka/komenda silnika analizy. Pusta = szukanie na PATH.</para>
/// CloudUrl (nadpisanie): opcjonalna baza API analizy w chmurze.</summary>
public sealed record AnalyzerSettings(
    string Mode = "auto",
    string? Cli = null,
    string? CloudUrl = null)
{
    /// <summary>Kanoniczne wartości trybu (nieznane wartości zawężane do "auto").</summary>
    public static readonly string[] Modes = ["auto", "local", "cloud", "off"];

    /// <summary>Domyślne ustawienia: tryb auto.</summary>
    public static AnalyzerSettings Default() => new("auto");

    /// <summary>Ustawienia znormalizowane (tryb spoza <see cref="Modes"/> → "auto";
    /// puste/whitespace CLI lub URL → null; inaczej trim).</summary>
    public AnalyzerSettings Normalized() => this with
    {
        Mode = Modes.Contains(Mode) ? Mode : "auto",
        Cli = string.IsNullOrWhiteSpace(Cli) ? null : Cli.Trim(),
        CloudUrl = string.IsNullOrWhiteSpace(CloudUrl) ? null : CloudUrl.Trim(),
    };
}
