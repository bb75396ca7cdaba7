/*
 * Turns an optional settings JSON string into a SnapshotParams record, or null. TryParse gives up
 * on blank input, invalid JSON or a non-object root. It then reads every field through Prop. The
 * four text fields prefer a name+"Text" key over the bare key.
 */
using System.Text.Json;

namespace EvdaVo.HydraTION.Models
{
    // The foraging params carried in a `{preferPhrases, rejectPhrases, preferQuality,
    // rejectQuality, parallelism, defaultKreacje}` JSON blob. Parsing stays lenient
    // (a malformed blob is simply ignored).
    internal sealed record SnapshotParams(
        string? PreferPhrases,
        string? RejectPhrases,
        string? PreferQuality,
        string? RejectQuality,
        int? Parallelism,
        List<string>? DefaultKreacje)
    {
        /// <summary>
        /// Reads the few foraging params out of any JSON blob, in either the legacy
        /// `preferPhrasesText` or the older `preferPhrases` naming. Returns null when
        /// the blob isn't a JSON object or nothing recognisable is in it.
        /// </summary>
        public static SnapshotParams? TryParse(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            JsonElement root;
            try { root = JsonSerializer.Deserialize<JsonElement>(json); }
            catch (JsonException) { return null; }
            if (root.ValueKind != JsonValueKind.Object) return null;

            string? Str(string name)
            {
                // The Text-suffixed key wins whenever it holds a string, and its value is returned
                // as is, so a blank one yields an empty string instead of falling back to the bare
                // key.
                if (Prop(root, name + "Text") is { ValueKind: JsonValueKind.String } t) return t.GetString();
                return Prop(root, name) is { ValueKind: JsonValueKind.String } e ? NullIfBlank(e.GetString()) : null;
            }
            bool Any(string n) => Prop(root, n + "Text") is { ValueKind: JsonValueKind.String }
                                || Prop(root, n) is JsonElement e && e.ValueKind == JsonValueKind.String;

            // Only the four text keys count here: a blob with just parallelism or defaultKreacje
            // returns null, while a present but blank string still counts.
            if (!new[] { "preferPhrases", "rejectPhrases", "preferQuality", "rejectQuality" }.Any(Any))
                return null;

            string? pp = Str("preferPhrases"), rp = Str("rejectPhrases"), pq = Str("preferQuality"), rq = Str("rejectQuality");
            // Only a JSON number that fits Int32 is kept: 8 gives 8, while 2.5 or 1e10 fail
            // TryGetInt32 and give null.
            int? par = Prop(root, "parallelism") is JsonElement pe && pe.ValueKind == JsonValueKind.Number && pe.TryGetInt32(out var i) ? i : null;
            // Non-string items are dropped, so ["a", 1, null] gives ["a"], and an empty array
            // gives an empty list, not null.
            List<string>? kr = Prop(root, "defaultKreacje") is JsonElement ke && ke.ValueKind == JsonValueKind.Array
                ? ke.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList()
                : null;
            return new SnapshotParams(pp, rp, pq, rq, par, kr);
        }

        private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

        private static JsonElement? Prop(JsonElement obj, string name)
        {
            // Matching ignores case and the first match wins, so only the earlier of "Parallelism"
            // and "parallelism" is read.
            foreach (var p in obj.EnumerateObject())
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                    return p.Value;
            return null;
        }
    }
}
