namespace EvdaVo.HydraTION.Models;

using System.Text.Json;
using System.Text.Json.Serialization;
using EvdaVo.HydraTION.Staging;

/// <summary>App preferences, serialized to <c>settings.json</c>.</summary>
public sealed record AppSettings(
    Dictionary<string, List<string>> FieldPriorities,
    List<string> Tags,
    List<Definition> Kreacje,
    List<Definition> DjingStyles,
    List<Definition>? SetTimes = null,
    ExportSettings? Export = null,
    CosineSettings? Cosine = null,
    AnalyzerSettings? Analyzer = null,
    // Auto-check interval in hours. null = auto-fetch disabled.
    int? AutoCheckIntervalHours = null)
{
    public const string FileName = "settings.json";

    /// <summary>Upper bound for the auto-check interval, so that nonsense values don't
    /// silently park the next check far away.</summary>
    public const int MaxAutoCheckIntervalHours = 1000;

    public static readonly string[] AllProviders = ["beatport", "discogs", "musicbrainz", "spotify", "local"];

    public static readonly string[] Fields =
    [
        "genres", "styles", "bpm", "key", "label", "catalogNumber", "year", "album", "country",
    ];

    /// <summary>Which enricher sources feed each field, highest priority first. Older
    /// settings.json missing fields keep their defaults after merging with
    /// <see cref="DefaultPriorities"/>.</summary>
    public static Dictionary<string, List<string>> DefaultPriorities() => new()
    {
        ["genres"] = ["beatport", "discogs", "musicbrainz", "spotify"],
        ["styles"] = ["beatport", "discogs"],
        ["bpm"] = ["local", "beatport"],
        ["key"] = ["beatport", "local"],
        ["label"] = ["beatport", "discogs", "musicbrainz", "spotify"],
        ["catalogNumber"] = ["beatport", "discogs", "musicbrainz"],
        ["year"] = ["beatport", "discogs", "musicbrainz", "spotify"],
        ["album"] = ["spotify", "beatport", "discogs", "musicbrainz"],
        ["country"] = ["discogs", "musicbrainz"],
    };

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads, so Load and Save must
    /// share these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    public static bool IsValidAutoCheckInterval(int? hours) =>
        hours is null || (hours.Value > 0 && hours.Value <= MaxAutoCheckIntervalHours);

    /// <summary>
    /// Unlike IsValidAutoCheckInterval, this never fails: -3 becomes null and 2000 becomes 1000.
    /// </summary>
    public static int? ClampAutoCheckInterval(int? hours) =>
        hours is null or <= 0 ? null : Math.Min(hours.Value, MaxAutoCheckIntervalHours);

    public static AppSettings Default() => new(DefaultPriorities(), [], [], [], [], ExportSettings.Default(), new CosineSettings(null), new AnalyzerSettings("auto", null, null));

    /// <summary>Default location for the settings file next to <paramref name="repoRoot"/>'s library.</summary>
    public static string PathFor(string repoRoot) => Path.Combine(repoRoot, ".music", FileName);

    /// <summary>Loads settings from disk; a missing or malformed file yields the seed defaults.</summary>
    public static AppSettings Load(string repoRoot)
    {
        var path = PathFor(repoRoot);
        if (!File.Exists(path))
        {
            return Default();
        }

        try
        {
            var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions) ?? Default();

            // Merge with defaults per field so fields added since the file was saved keep
            // their default priority, and drop unknown provider names.
            var priorities = DefaultPriorities();
            // A null map from the file is treated as empty, so every field keeps its default
            // priority list.
            foreach (var (field, list) in loaded.FieldPriorities ?? new Dictionary<string, List<string>>())
            {
                // Keys not in the default map are dropped, so a stale or misspelled field name
                // never survives a load.
                if (priorities.ContainsKey(field))
                {
                    // A saved list replaces the default even when filtering leaves it empty, so a
                    // user can switch a field off entirely.
                    priorities[field] = list.Where(p => AllProviders.Contains(p)).Distinct().ToList();
                }
            }

            return loaded with
            {
                FieldPriorities = priorities,
                Tags = loaded.Tags ?? [],
                Kreacje = loaded.Kreacje ?? [],
                DjingStyles = loaded.DjingStyles ?? [],
                SetTimes = loaded.SetTimes ?? [],
                Export = loaded.Export is { } export ? export with { Fields = export.Fields ?? [.. ExportSettings.AllFields], CommentParts = export.CommentParts ?? [.. ExportSettings.AllCommentParts] } : ExportSettings.Default(),
                Cosine = loaded.Cosine ?? new CosineSettings(null),
                Analyzer = (loaded.Analyzer ?? AnalyzerSettings.Default()).Normalized(),
                AutoCheckIntervalHours = ClampAutoCheckInterval(loaded.AutoCheckIntervalHours),
            };
        }
        catch (JsonException)
        {
            return Default();
        }
    }

    public void Save(string repoRoot)
    {
        var path = PathFor(repoRoot);
        // The .music folder may not exist yet on a fresh library.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The whole file is rewritten in one call; nothing is merged with what is already on disk.
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
    }
}
