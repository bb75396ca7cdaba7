/*
 * Resolves two integers, the alias search threshold and the per-track alias cap, from an injected
 * environment lookup, then the Downloader object of a JSON settings file, then defaults, and
 * reports which source applied. Load reads the file once through ReadFile, asks its local Read
 * function for each key, and passes the raw results through ClampThreshold and
 * PoolAliases.ClampMax.
 */
using System.Text.Json;
using EvdaVo.HydraTION.Data;

namespace EvdaVo.HydraTION
{
    /// <summary>
    /// Settings of the alias machinery: how many results a search pass waits
    /// for, and how many aliases one track may accumulate. Resolution order
    /// env → file → default.
    /// </summary>
    public static class AliasConfig
    {
        /// <summary>
        /// ClampThreshold maps null to this value, so null gives 7, 1 is raised to 2 and 10 stays
        /// 10.
        /// </summary>
        public const int DefaultThreshold = 7;

        /// <summary>Lowest threshold accepted; smaller values are clamped up.</summary>
        public const int MinimumThreshold = 2;

        /// <summary>Null (absent) → default; below the floor → clamped up.</summary>
        public static int ClampThreshold(int? requested)
            => requested is int n ? System.Math.Max(MinimumThreshold, n) : DefaultThreshold;

        /// <summary>
        /// Env key Downloader:&lt;key&gt;, then the Downloader section of the
        /// settings file, then the default. The origin names the winner; the
        /// environment is injected, so resolution stays unit-testable.
        /// </summary>
        public static (int Threshold, int MaxPerTrack, string Origin) Load(
            System.Func<string, string?> environment, string filePath)
        {
            var file = ReadFile(filePath, out var fileNote);
            int? Read(string key)
            {
                // A missing or non-numeric variable fails TryParse and falls through to the file,
                // key by key, so an environment threshold can combine with a cap from the file.
                if (int.TryParse(environment("Downloader:" + key), out var v)) return v;
                return file.TryGetValue(key, out var f) ? f : null;
            }

            var thresholdRaw = Read("AliasSearchThreshold");
            var maxRaw = Read("AliasMaxPerTrack");
            // The label follows presence, not the value used: any non-null variable gives env even
            // when it did not parse, and the file label needs at least one key read as an integer
            // from the file.
            var origin = environment("Downloader:AliasSearchThreshold") != null
                         || environment("Downloader:AliasMaxPerTrack") != null ? "env"
                         : file.Count > 0 ? "plik" : "domyślna";
            if (fileNote != null) origin += " (" + fileNote + ")";
            return (ClampThreshold(thresholdRaw), PoolAliases.ClampMax(maxRaw), origin);
        }

        /// <summary>Missing file = empty (normal); broken JSON or an
        /// unreadable file = empty plus a note.</summary>
        private static System.Collections.Generic.Dictionary<string, int> ReadFile(string filePath, out string? note)
        {
            note = null;
            var values = new System.Collections.Generic.Dictionary<string, int>();
            try
            {
                if (!File.Exists(filePath)) return values;
                using var doc = JsonDocument.Parse(File.ReadAllText(filePath));
                if (doc.RootElement.ValueKind != JsonValueKind.Object
                    || !doc.RootElement.TryGetProperty("Downloader", out var section)
                    || section.ValueKind != JsonValueKind.Object) return values;
                // Only JSON numbers that fit in an Int32 are kept; a quoted "7", a fraction or an
                // out-of-range number is skipped without a note.
                foreach (var key in new[] { "AliasSearchThreshold", "AliasMaxPerTrack" })
                    if (section.TryGetProperty(key, out var el)
                        && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var v)) values[key] = v;
            }
            catch (System.Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                // The failure happens before any key is stored, so the empty dictionary comes back
                // with the note and both values come from the environment or the defaults.
                note = "plik nieczytelny";
            }
            return values;
        }
    }
}
