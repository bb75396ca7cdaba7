using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvdaVo.HydraTION.Metadata;

/// <summary>
/// Cache analizy obok pliku — <c>&lt;plik&gt;.analysis.json</c> w tym samym katalogu. Kolejna
/// analiza tego samego pliku (z sieci lub z dysku) bierze cache zamiast liczyć od nowa.
///
/// Kluczem jest rozmiar + ostatnia modyfikacja pliku: podmiana pliku unieważnia cache. Cache
/// z mniejszą liczbą punktów niż żądana nie jest używany.
///
/// Błąd cache zawsze przenosi się w świat istniejących zachowań: nie ma cache → liczy się tak
/// jak przed cache.
/// </summary>
public static class AnalysisCache
{
    public const string Suffix = ".analysis.json";
    private const string CacheKey = "_cache";

    public static string PathFor(string directory, string trackBaseName)
        => Path.Combine(directory, trackBaseName + Suffix);

    /// <summary>
    /// Dostępny cache dla tego pliku — albo null (ma ruszyć normalna analiza). Null gdy go
    /// nie ma, gdy plik się zmienił albo gdy ma za mało punktów tak jak tego żąda obecne
    /// ustawienie <paramref name="wantedPeaks"/> — wtedy cache jest niepełny i analiza rusza
    /// naprawdę.
    /// </summary>
    public static AnalysisCacheHit? Read(string cachePath, string sourceFilePath, int wantedPeaks)
    {
        try
        {
            if (!File.Exists(cachePath) || !File.Exists(sourceFilePath))
                return null;

            using var parsed = JsonDocument.Parse(File.ReadAllText(cachePath));
            var root = parsed.RootElement;
            if (!root.TryGetProperty(CacheKey, out var cache) || cache.ValueKind != JsonValueKind.Object)
                return null;

            var source = new FileInfo(sourceFilePath);
            if (cache.TryGetProperty("sourceSizeBytes", out var size) && size.TryGetInt64(out var cachedSize)
                && cachedSize != source.Length)
                return null;
            // Both checks apply only when the field exists and parses. A cache without these
            // fields is accepted on peak count alone.
            if (cache.TryGetProperty("sourceMtimeUtc", out var mtime)
                && mtime.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(mtime.GetString(), out var cachedMtime)
                && Math.Abs((cachedMtime - source.LastWriteTimeUtc).TotalSeconds) > 1)
                // 1 s tolerancji na rozdzielczość czasu modyfikacji
                return null;

            // A missing or non-integer peaksCount counts as 0, so any request with wantedPeaks > 0
            // ignores the cache.
            var peaks = cache.TryGetProperty("peaksCount", out var pc) && pc.TryGetInt32(out var n) ? n : 0;
            if (peaks < wantedPeaks)
                return null;

            // Clone is required because the JsonDocument is disposed on leaving this method; the
            // returned element must outlive it.
            return new AnalysisCacheHit(root.Clone(), peaks);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or NotSupportedException)
        {
            // cache niewidoczny / uszkodzony / nieczytelny = liczymy normalnie od zera
            return null;
        }
    }

    /// <summary>
    /// Zapisuje obrobioną analizę tuż obok pliku (pod tą samą ścieżką traktowaną jako
    /// "cache = ten plik, otagowany". Nie doszukujemy się "gdzieś co pasuje po nazwie").
    /// </summary>
    /// <param name="analysis">
    /// Wynik analizy jako obiekt JSON; do zapisanej kopii dopisywana jest sekcja <c>_cache</c>.
    /// </param>
    public static void Write(string cachePath, JsonElement analysis, string sourceFilePath, int peaksCount)
    {
        var source = new FileInfo(sourceFilePath);

        // The input is re-parsed into a mutable copy, so the caller's element is never changed.
        var obj = JsonNode.Parse(analysis.GetRawText()) as JsonObject
            ?? throw new InvalidOperationException("Analiza nie jest obiektem JSON — nie ma czego zapisać do cache.");

        // GetString throws if "version" is not a string, and nothing here catches it; a non-object
        // "analyzer" also throws.
        string? analyzerVersion = analysis.TryGetProperty("analyzer", out var analyzer)
                                  && analyzer.TryGetProperty("version", out var ver)
            ? ver.GetString()
            : null;

        obj[CacheKey] = new JsonObject
        {
            ["cachedAtUtc"] = DateTimeOffset.UtcNow.ToString("O"),
            ["sourceSizeBytes"] = source.Length,
            ["sourceMtimeUtc"] = source.LastWriteTimeUtc.ToString("O"),
            ["peaksCount"] = peaksCount,
            ["analyzerVersion"] = analyzerVersion,
        };

        // Write is not guarded like Read: IO errors reach the caller. Size and mtime are taken
        // before writing, so they describe the source file, not the cache file.
        File.WriteAllText(cachePath, obj.ToJsonString(new JsonSerializerOptions { WriteIndented = false }));
    }
}
