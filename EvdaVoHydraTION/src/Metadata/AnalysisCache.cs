/*
 * Keeps each track's analysis JSON in a side file and reuses it only while the source file's size
 * and modification time still match. Write copies the analysis into a mutable object, adds a
 * _cache section with the source signature, peak count and decoder diagnosis, and overwrites the
 * side file. Read parses that section back and decides whether the entry is a hit. Empty results
 * can count as hits too: either while a stored retry deadline lies in the future, or when a
 * permanent reason was recorded for the same decoder fingerprint that the caller passes in.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvdaVo.HydraTION.Metadata;

/// <summary>
/// Cache analizy per plik <c>&lt;Baza&gt;.analysis.json</c> obok nuty —
/// dokumentacja §3.4 zaraz po punkcie 1.
///
/// Analiza każdej ścieżki jest droga (dekodowanie audio), więc wynik zapisuje
/// się obok pliku źródłowego razem z sygnaturą wejścia i używa ponownie,
/// dopóki źródło się nie zmieni.
/// </summary>
public static class AnalysisCache
{
    /// <summary>Sufiks pliku obok nuty — §3.4 zaraz po punkcie 1.</summary>
    public const string Suffix = ".analysis.json";

    /// <summary>Sekcja cache'a w obiekcie JSON analizy.</summary>
    private const string CacheKey = "_cache";

    /// <summary>Ścieżka pliku obok nuty — §3.4 zaraz po punkcie 1.</summary>
    public static string PathFor(string directory, string trackBaseName) => Path.Combine(directory, trackBaseName + Suffix);

    /// <summary>
    /// Czyta cache i odrzuca wpis, którego wejście już nie pasuje: inny rozmiar
    /// albo mtime pliku źródłowego różniący się o więcej niż sekundę.
    ///
    /// Wpis z peakami starczy, gdy wystarcza dla żądanej liczby peaków. Wpis
    /// pusty zalicza się tylko wtedy, gdy niesie trwałą przyczynę dla tego
    /// samego fingerprintu dekodera albo gdy termin ponowienia jeszcze nie minął.
    /// </summary>
    public static AnalysisCacheHit? Read(string cachePath, string sourceFilePath, int wantedPeaks, string? decoderFingerprint = null)
    {
        // Any read or parse failure of the kinds caught below becomes a miss, so a damaged or
        // locked side file only leads to fresh analysis.
        try
        {
            // Without the side file there is nothing to reuse, and without the source file there
            // is no signature to compare against.
            if (!File.Exists(cachePath) || !File.Exists(sourceFilePath)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(cachePath));
            var analysis = doc.RootElement;
            // A file lacking an object-valued _cache section carries no signature and is never
            // used.
            if (!analysis.TryGetProperty(CacheKey, out var meta) || meta.ValueKind != JsonValueKind.Object) return null;

            var fi = new FileInfo(sourceFilePath);
            // The size check runs only when the stored size is present and integral; a missing key
            // skips the check rather than rejecting the entry.
            if (meta.TryGetProperty("sourceSizeBytes", out var sizeEl) && sizeEl.TryGetInt64(out var size) && size != fi.Length) return null;
            // Times within one second count as equal: a stored 12:00:00.4 against an actual
            // 12:00:01.2 differs by 0.8 s and passes, while a 1.5 s gap is a miss.
            if (meta.TryGetProperty("sourceMtimeUtc", out var mtimeEl)
                && mtimeEl.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(mtimeEl.GetString(), out var mtimeUtc)
                && Math.Abs((mtimeUtc - fi.LastWriteTimeUtc).TotalSeconds) > 1)
                return null;

            // The stored peaksCount, not the real array length, decides sufficiency; a missing or
            // non-integer value reads as 0.
            var count = meta.TryGetProperty("peaksCount", out var countEl) && countEl.TryGetInt32(out var c) ? c : 0;
            // An absent or non-array waveform_peaks also counts as an empty result here.
            if (PeaksLength(analysis) == 0)
            {
                // Pusty wynik zostaje trwałą diagnozą dla tego samego dekodera.
                // Zmiana dekodera zmienia fingerprint i wymusza nowy przebieg.
                var permanent = meta.TryGetProperty("emptyReason", out var reasonEl)
                    && reasonEl.ValueKind == JsonValueKind.String
                    && decoderFingerprint is not null
                    && meta.TryGetProperty("decoderFingerprint", out var fpEl)
                    && fpEl.GetString() == decoderFingerprint;
                // Permanent needs a caller-supplied fingerprint equal to the stored one, and
                // passing null always skips it. Otherwise a retryAfterUtc still in the future
                // keeps the empty entry; once that time passes, Read returns null and the track is
                // analysed again.
                if (permanent
                    || (meta.TryGetProperty("retryAfterUtc", out var retryEl)
                        && retryEl.ValueKind == JsonValueKind.String
                        && DateTimeOffset.TryParse(retryEl.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var retryUtc)
                        && retryUtc > DateTimeOffset.UtcNow))
                    return new AnalysisCacheHit(analysis.Clone(), 0);
                return null;
            }
            // Fewer cached peaks than wanted is a miss: an entry with 800 peaks serves a request
            // for 500 but not one for 1000.
            if (count < wantedPeaks) return null;

            // Clone detaches the element from the JsonDocument that the using statement disposes
            // on return, so the hit stays readable afterwards.
            return new AnalysisCacheHit(analysis.Clone(), count);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Empty means waveform_peaks is missing, is not an array, or is an array of length zero.
    /// </summary>
    private static int PeaksLength(JsonElement analysis)
    {
        if (!analysis.TryGetProperty("waveform_peaks", out var peaks) || peaks.ValueKind != JsonValueKind.Array)
            return 0;
        return peaks.GetArrayLength();
    }

    /// <summary>
    /// Zapisuje analizę wraz z sygnaturą wejścia. Do obwiedni analizy dopisuje
    /// sekcję <c>_cache</c>; klucz zaczyna się od <c>_</c>, a odczyt jest
    /// czytaniem konkretnych kluczy.
    /// </summary>
    public static void Write(string cachePath, JsonElement analysis, string sourceFilePath, int peaksCount)
    {
        var fi = new FileInfo(sourceFilePath);
        // Reparsing the raw text yields a mutable JsonObject so the _cache section can be added; a
        // root that is not an object throws instead of being written.
        var root = JsonNode.Parse(analysis.GetRawText()) as JsonObject
            ?? throw new InvalidOperationException("Analiza nie jest obiektem JSON — nie ma czego zapisać do cache.");

        // Wersja analizatora z korzenia analizy trafia do wpisu cache'a.
        var analyzerVersion = analysis.TryGetProperty("analyzer", out var analyzerEl)
            && analyzerEl.TryGetProperty("version", out var verEl) ? verEl.GetString() : null;
        // The assignment replaces any _cache section already in the analysis, so the stored
        // signature describes the source file as it was at write time.
        root[CacheKey] = new JsonObject
        {
            ["cachedAtUtc"] = DateTimeOffset.UtcNow.ToString("O"),
            ["sourceSizeBytes"] = fi.Length,
            ["sourceMtimeUtc"] = fi.LastWriteTimeUtc.ToString("O"),
            // Pusta analiza nie niesie peaków nawet po zażądaniu więcej.
            ["peaksCount"] = PeaksLength(analysis) == 0 ? 0 : peaksCount,
            ["analyzerVersion"] = analyzerVersion
        };
        // Diagnoza dekodera wraca do wpisu: pusty wynik z trwałą przyczyną
        // dostaje klucz diagnozy i fingerprint dekodera, a pusty wynik z terminem
        // ponowienia dostaje chwilę, do której ponowienie jest odcięte.
        if (analysis.TryGetProperty("hydration_decode", out var decodeEl) && decodeEl.ValueKind == JsonValueKind.Object)
        {
            var cacheMeta = root[CacheKey]!.AsObject();
            if (decodeEl.TryGetProperty("decoder", out var decoderEl))
                cacheMeta["decoder"] = decoderEl.GetString();
            // The two cases apply only to empty results, and a permanent failure wins. When both
            // keys are present, only emptyReason and the fingerprint are written. A
            // retryAfterSeconds of 3600 instead stores a deadline one hour after writing, and
            // until then Read serves the empty entry.
            if (PeaksLength(analysis) == 0 && decodeEl.TryGetProperty("permanentFailure", out var permanentEl) && permanentEl.ValueKind == JsonValueKind.String)
            {
                cacheMeta["emptyReason"] = permanentEl.GetString();
                // A missing fingerprint is stored as null, which never equals a non-null caller
                // fingerprint, so such an entry is never treated as permanent by Read.
                cacheMeta["decoderFingerprint"] = decodeEl.TryGetProperty("fingerprint", out var fpEl) ? fpEl.GetString() : null;
            }
            else if (PeaksLength(analysis) == 0 && decodeEl.TryGetProperty("retryAfterSeconds", out var retryEl) && retryEl.ValueKind == JsonValueKind.Number)
                cacheMeta["retryAfterUtc"] = DateTimeOffset.UtcNow.AddSeconds(retryEl.GetInt32()).ToString("O");
        }

        // Written compactly in one call, overwriting any earlier entry for the track.
        File.WriteAllText(cachePath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = false }));
    }

}

/// <summary>
/// Trafienie w cache: analiza i liczba peaków. Liczba zero oznacza wpis pusty
/// zaliczony z powodu trwałej przyczyny albo niewygasłego terminu ponowienia.
/// </summary>
public sealed record AnalysisCacheHit(JsonElement Analysis, int PeaksCount);
