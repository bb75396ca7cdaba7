/*
 * Turns configuration into search concurrency limits. SearchLimits holds five integers with
 * defaults and checks each named value against an inclusive range, also accepting 0 where a
 * safeguard can be switched off. It builds itself from a key lookup with a separate fallback for
 * each value. SearchLimitsConfig supplies that lookup from numeric values in the Downloader
 * section of downloader.json, where a non-empty environment value wins. It records for each key
 * whether the value came from env or plik and whether it was rejected, and Load returns the limits
 * together with that trail.
 */
namespace EvdaVo.HydraTION.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

/// <summary>
/// The search concurrency controls and the safeguards that keep the number of open
/// connections in check.
/// </summary>
/// <param name="MaxConcurrentSearches">How many searches run at once.</param>
/// <param name="VariantFdGatePercent">
/// The share of descriptors (0–100) a search variant needs free before it connects on its
/// own. 0 off.
/// </param>
/// <param name="VariantFdGateMaxWaitSeconds">
/// The longest a variant waits for that gate to open.
/// </param>
/// <param name="PeerAdmissionFdPercent">
/// The share of descriptors that new peer connections may use. 0 off; otherwise at least
/// <see cref="PeerAdmissionMinPercent"/>.
/// </param>
/// <param name="PeerAttemptsPerTwoMinutes">
/// The ceiling on new peer connection attempts within two minutes. 0 off.
/// </param>
public sealed record SearchLimits(
    int MaxConcurrentSearches = 1,
    int VariantFdGatePercent = 50,
    int VariantFdGateMaxWaitSeconds = 30,
    int PeerAdmissionFdPercent = 60,
    int PeerAttemptsPerTwoMinutes = 6000)
{
    /// <summary>The smallest share the peer-admission gate takes, 0 (off) besides.</summary>
    public const int PeerAdmissionMinPercent = 30;

    /// <summary>The default limits, with every safeguard on.</summary>
    public static SearchLimits Default { get; } = new();

    /// <summary>
    /// The limits without the safeguards — the gates off and two searches at once.
    /// </summary>
    public static SearchLimits Legacy { get; } = new(2, 0, 30, 0, 0);

    /// <summary>The accepted range of each value, both ends inclusive.</summary>
    private static readonly Dictionary<string, (int Min, int Max)> Ranges = new()
    {
        ["MaxConcurrentSearches"] = (1, 8),
        ["VariantFdGatePercent"] = (0, 90),
        ["VariantFdGateMaxWaitSeconds"] = (1, 300),
        ["PeerAdmissionFdPercent"] = (SearchLimits.PeerAdmissionMinPercent, 95),
        ["PeerAttemptsPerTwoMinutes"] = (1000, 16000)
    };

    /// <summary>
    /// The limits built from a configuration lookup of <c>Downloader:&lt;name&gt;</c> keys.
    /// A value that is unset or wrong — not an integer, or out of its range — keeps the
    /// default.
    /// </summary>
    public static SearchLimits FromConfiguration(Func<string, string?> get)
    {
        // Each value falls back on its own, so one bad setting leaves the others as configured.
        var fallback = SearchLimits.Default;
        return new SearchLimits(
            Read(get, "MaxConcurrentSearches", fallback.MaxConcurrentSearches),
            Read(get, "VariantFdGatePercent", fallback.VariantFdGatePercent),
            Read(get, "VariantFdGateMaxWaitSeconds", fallback.VariantFdGateMaxWaitSeconds),
            Read(get, "PeerAdmissionFdPercent", fallback.PeerAdmissionFdPercent),
            Read(get, "PeerAttemptsPerTwoMinutes", fallback.PeerAttemptsPerTwoMinutes));
    }

    /// <summary>
    /// get receives the full Downloader:&lt;name&gt; key, while the bare name selects the range.
    /// </summary>
    internal static int Read(Func<string, string?> get, string name, int fallback)
    {
        var raw = get($"Downloader:{name}");
        // Example: raw 12 for MaxConcurrentSearches is above 8, so the default 1 is used; " 5"
        // passes both TryParse and Parse, since both allow surrounding whitespace.
        return raw is not null && IsValid(name, raw) ? int.Parse(raw) : fallback;
    }

    /// <summary>
    /// Whether <paramref name="value"/> is, as an integer, within the range the named value
    /// accepts — both ends inclusive. A name with no range is not valid.
    /// </summary>
    public static bool IsValid(string name, string value)
    {
        // && binds tighter than ||, so a value is valid when in range, or when it is 0 for one of
        // the two switchable safeguards. Example: PeerAdmissionFdPercent 20 is invalid and 0 is
        // valid (off); MaxConcurrentSearches 0 is invalid.
        return Ranges.TryGetValue(name, out var range) &&
               int.TryParse(value, out var number) &&
               (number >= range.Min && number <= range.Max ||
                // 0 switches a safeguard off: off by design, not an invalid number.
                ((name == nameof(PeerAdmissionFdPercent)
                  || name == nameof(PeerAttemptsPerTwoMinutes)) && number == 0));
    }

    /// <summary>
    /// The limits as text, e.g. <c>MaxConcurrentSearches=1, VariantFdGatePercent=50%,
    /// VariantFdGateMaxWaitSeconds=30, PeerAttemptsPerTwoMinutes=6000, PeerAdmissionFdPercent=60%</c>.
    /// </summary>
    public string Describe()
        => $"MaxConcurrentSearches={MaxConcurrentSearches}, " +
           $"VariantFdGatePercent={(VariantFdGatePercent == 0 ? "wył." : $"{VariantFdGatePercent}%")}" +
           $"{(VariantFdGatePercent == 0 ? "" : $", VariantFdGateMaxWaitSeconds={VariantFdGateMaxWaitSeconds}")}" +
           $", PeerAttemptsPerTwoMinutes={(PeerAttemptsPerTwoMinutes == 0 ? "wył." : PeerAttemptsPerTwoMinutes.ToString())}" +
           $", PeerAdmissionFdPercent={(PeerAdmissionFdPercent == 0 ? "wył." : $"{PeerAdmissionFdPercent}%")}";
}

/// <summary>
/// The search controls' file layer: an optional <c>Downloader</c> section in a settings
/// file, merged with the environment variables, which take precedence.
/// </summary>
public static class SearchLimitsConfig
{
    /// <summary>The file’s name.</summary>
    public const string FileName = "downloader.json";

    /// <summary>
    /// Only these properties are read from the file; anything else in the Downloader section is
    /// ignored.
    /// </summary>
    private static readonly string[] Keys =
    {
        nameof(SearchLimits.MaxConcurrentSearches), nameof(SearchLimits.VariantFdGatePercent),
        nameof(SearchLimits.VariantFdGateMaxWaitSeconds), nameof(SearchLimits.PeerAdmissionFdPercent),
        nameof(SearchLimits.PeerAttemptsPerTwoMinutes)
    };

    /// <summary>Where the settings file is, with the data root given.</summary>
    public static string FilePath(string dataRoot) => Path.Combine(dataRoot, ".music", FileName);

    /// <summary>
    /// The effective controls and a trail of where each came from, <c>env</c> /
    /// <c>plik</c>, with values out of range noted as replaced by the default. A missing
    /// file is no error; an unreadable one or one without numbers is skipped and noted.
    /// </summary>
    public static (SearchLimits Limits, string Sources) Load(
        Func<string, string?> environment, string filePath)
    {
        // Holds file values under the same Downloader:<name> keys the lookup asks for.
        var file = new Dictionary<string, string>();
        string? fileNote = null;
        if (File.Exists(filePath))
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(filePath));
                // Both the root and the Downloader member must be JSON objects; anything else
                // yields no values and the skip note.
                if (document.RootElement.ValueKind == JsonValueKind.Object &&
                    document.RootElement.TryGetProperty("Downloader", out var downloader) &&
                    downloader.ValueKind == JsonValueKind.Object)
                {
                    foreach (var key in Keys)
                    {
                        // Only JSON numbers are taken, so a quoted "5" is skipped; the raw text is
                        // kept, so 5.0 or 1e1 later fails integer parsing and is reported as out
                        // of range.
                        if (downloader.TryGetProperty(key, out var value) &&
                            value.ValueKind == JsonValueKind.Number)
                        {
                            file[$"Downloader:{key}"] = value.GetRawText();
                        }
                    }
                }

                fileNote = file.Count > 0 ? null : "plik bez sekcji Downloader z liczbami — pominięty";
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                // Only JSON, IO and access errors are caught; such a file then contributes no
                // values.
                fileNote = $"plik nieczytelny ({ex.GetType().Name}) — pominięty";
            }
        }

        var sources = new List<string>();
        var limits = SearchLimits.FromConfiguration(key =>
        {
            string? raw = null;
            var from = "";
            // A non-empty environment value wins, while an empty one counts as unset and lets the
            // file value through.
            var env = environment(key);
            if (env is not null && env.Length > 0)
            {
                raw = env;
                from = "env";
            }
            else if (file.TryGetValue(key, out var f))
            {
                raw = f;
                from = "plik";
            }

            // Neither source is set: the key stays out of the trail and FromConfiguration uses the
            // default.
            if (raw is null)
            {
                return null;
            }

            // Example: Downloader:VariantFdGatePercent gives VariantFdGatePercent.
            var name = key[(key.IndexOf(':') + 1)..];
            // An invalid environment value does not fall back to the file; env abc with a file
            // value of 3 for MaxConcurrentSearches ends at the default 1, noted as env.
            if (!SearchLimits.IsValid(name, raw))
            {
                sources.Add($"{name}:{from}(poza zakresem → domyślna)");
                return null;
            }

            sources.Add($"{name}:{from}");
            // Already validated, so Read accepts it; trail entries follow the order in which
            // FromConfiguration asks.
            return raw;
        });

        // Example: MaxConcurrentSearches:env, PeerAdmissionFdPercent:plik, followed by the file
        // note when one was set.
        var trail = sources.Count == 0 ? "wszystko domyślne" : string.Join(", ", sources);
        if (fileNote is not null)
        {
            trail += $"; {fileNote}";
        }

        return (limits, trail);
    }
}
