namespace EvdaVo.HydraTION.Models;

/// <summary>Ustawienia importu przez yt-dlp.
/// <para>YtDlpPath (opcjonalny): ścieżka do yt-dlp; null = szukaj na PATH.</para></summary>
public sealed record CosineSettings(
    string? YtDlpPath = null);
