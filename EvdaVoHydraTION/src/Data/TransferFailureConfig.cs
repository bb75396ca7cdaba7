/*
 * Resolves the failure limit in a fixed order: the environment value, then the JSON file, then the
 * default. It returns the chosen number with a label naming its source. Every non-default value
 * passes through ClampMax.
 */
using System.IO;
using System.Text.Json;

namespace EvdaVo.HydraTION.Data;

/// <summary>
/// Maksimum błędów pobrania utworu. Źródło: zmienna <c>Downloader:TransferFailureMax</c>, drugie:
/// ten sam klucz w pliku JSON (gdy plik istnieje i nie ma zmiennej). Wartość poniżej
/// <see cref="PoolTransferStates.MinimumMax"/> jest podnoszona, brak wartości daje
/// <see cref="PoolTransferStates.DefaultMax"/>.
/// </summary>
public static class TransferFailureConfig
{
    /// <returns>Max i etykieta źródła: "env", "plik" lub "domyślna".</returns>
    public static (int Max, string Origin) Load(Func<string, string> environment, string filePath)
    {
        // A missing or non-integer value, such as null or "abc", parses to nothing, and the file
        // is consulted instead.
        int? envValue = int.TryParse(environment("Downloader:TransferFailureMax"), out var e) ? e : null;
        if (envValue is { } v) return Result(v, "env");

        try
        {
            if (File.Exists(filePath))
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(filePath));
                // Only a Downloader object holding a JSON number that fits Int32 is accepted. A
                // string "4" or 3.5 falls through to the default.
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("Downloader", out var d)
                    && d.ValueKind == JsonValueKind.Object
                    && d.TryGetProperty("TransferFailureMax", out var p)
                    && p.ValueKind == JsonValueKind.Number
                    && p.TryGetInt32(out int fileValue))
                    return Result(fileValue, "plik");
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Only read and parse errors are caught here; other exceptions propagate.
            return (PoolTransferStates.DefaultMax, "domyślna (plik nieczytelny)");
        }

        return (PoolTransferStates.DefaultMax, "domyślna");
    }

    private static (int Max, string Origin) Result(int requested, string origin)
    {
        int value = PoolTransferStates.ClampMax(requested);
        // Example: a requested 1 clamps to 2, and the label becomes "env (poniżej minimum → 2)".
        string note = value == requested ? origin : $"{origin} (poniżej minimum → {value})";
        return (value, note);
    }
}
