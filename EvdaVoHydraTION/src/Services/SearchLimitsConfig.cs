/*
 * Resolves search limits per key from environment variables, then downloader.json under the data
 * root's .music folder, then defaults. The file is first reduced to a prefixed key map holding
 * only numeric properties of a top-level Downloader object. The lambda passed to
 * SearchLimits.FromConfiguration picks the environment or file value for each key, validates it
 * and records its origin. The returned text joins those origins with any file problem.
 */
using System.Text.Json;

namespace EvdaVo.HydraTION.Services;

/// <summary>
/// Plik limitów wyszukiwania (sekcja Downloader) uzupełniający zmienne środowiskowe.
/// </summary>
public static class SearchLimitsConfig
{
    public const string FileName = "downloader.json";

    public static string FilePath(string dataRoot) => Path.Combine(dataRoot, ".music", FileName);

    /// <summary>
    /// 1. Zmienne środowiskowe; 2. plik; 3. domyślne (<see cref="SearchLimits.FromConfiguration"/>).
    /// Wartość poza zakresem → domyślna; uszkodzony plik jest pomijany. Zwraca opis źródeł wartości.
    /// </summary>
    public static (SearchLimits Limits, string Source) Load(
        Func<string, string?> environment,
        string filePath)
    {
        var file = new Dictionary<string, string>();
        string? problem = null;
        if (File.Exists(filePath))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(filePath));
                // A root that is not an object, or one without a Downloader object, leaves the map
                // empty; string values such as "2" are skipped because only JSON numbers count.
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("Downloader", out var d)
                    && d.ValueKind == JsonValueKind.Object)
                {
                    foreach (var key in Keys)
                    {
                        if (d.TryGetProperty(key, out var element) && element.ValueKind == JsonValueKind.Number)
                        {
                            // GetRawText keeps the number as written, so 2.5 is stored here but
                            // later fails int.TryParse and falls back to the default.
                            file[$"Downloader:{key}"] = element.GetRawText();
                        }
                    }
                }

                // An existing file that yields no usable numbers is reported in the same way as an
                // unreadable one.
                problem = file.Count == 0 ? "plik bez sekcji Downloader z liczbami — pominięty" : null;
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                problem = $"plik nieczytelny ({ex.GetType().Name}) — pominięty";
            }
        }

        var sources = new List<string>();
        var limits = SearchLimits.FromConfiguration(key =>
        {
            string? value = null;
            string? src = null;
            string? env = environment(key);
            // puste = brak
            if (env is { Length: > 0 })
            {
                value = env;
                src = "env";
            }
            else if (file.TryGetValue(key, out var fromFile))
            {
                value = fromFile;
                src = "plik";
            }

            if (value is null)
            {
                return null;
            }

            var name = key["Downloader:".Length..];
            // An out-of-range environment value goes straight to the default rather than to the
            // file value, because only the one chosen source is checked.
            if (!SearchLimits.IsValid(name, value))
            {
                sources.Add($"{name}:{src}(poza zakresem → domyślna)");
                return null;
            }

            sources.Add($"{name}:{src}");
            return value;
        });

        var info = sources.Count == 0 ? "wszystko domyślne" : string.Join(", ", sources);
        if (problem is not null)
        {
            info += $"; {problem}";
        }

        return (limits, info);
    }

    private static readonly string[] Keys =
        ["MaxConcurrentSearches", "VariantFdGatePercent", "VariantFdGateMaxWaitSeconds", "PeerAdmissionFdPercent"];
}
