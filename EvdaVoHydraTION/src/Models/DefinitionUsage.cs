/*
 * Counts quarantined tracks whose metadata sidecars reference one definition Id, binding each
 * stored profile through the index first so that entries saved under a former name still match.
 * Sub-folders and files are scanned in ordinal order, and a time check runs before each file. When
 * the time check trips, the result is returned with a null track count and is marked incomplete.
 * TryParseKind and KindName convert between DefinitionKind and its lowercase text form.
 */
namespace EvdaVo.HydraTION.Models
{
    /// <summary>
    /// Liczba tracków jednej definicji (SetTime/Style/Tag) w kwarantannie.
    /// </summary>
    /// <param name="Tracks"><c>null</c> = nie policzono w limicie czasu (pokazać jako „?", nie 0).</param>
    /// <param name="Scanned">Ile 'metadata.json' przejrzano.</param>
    /// <param name="Complete">False = limit czasu wyczerpany przed końcem przeglądu.</param>
    public sealed record DefinitionUsageResult(string Kind, string Id, int? Tracks, int Scanned, bool Complete);

    public static class DefinitionUsage
    {
        public static readonly TimeSpan DefaultLimit = TimeSpan.FromSeconds(5);

        public static bool TryParseKind(string? value, out DefinitionKind kind)
        {
            // Matching ignores case and surrounding spaces and accepts only the single words
            // settime, style and tag.
            switch (value?.Trim().ToLowerInvariant())
            {
                case "settime": kind = DefinitionKind.SetTime; return true;
                case "style": kind = DefinitionKind.Style; return true;
                case "tag": kind = DefinitionKind.Tag; return true;
                // On failure the out value is still set to SetTime, so callers must check the
                // return value.
                default: kind = DefinitionKind.SetTime; return false;
            }
        }

        /// <summary>
        /// Any kind other than SetTime or Style is written as "tag".
        /// </summary>
        public static string KindName(DefinitionKind kind) => kind switch
        {
            DefinitionKind.SetTime => "settime",
            DefinitionKind.Style => "style",
            _ => "tag"
        };

        /// <summary>
        /// Przegląda sidecary *.metadata.json w podfolderach kwarantanny.
        /// <paramref name="elapsed"/> domyślnie = stoper wywołania.
        /// </summary>
        public static DefinitionUsageResult Count(string quarantineRoot, DefinitionKind kind, string id,
            DefinitionIndex index, TimeSpan? limit = null, Func<TimeSpan>? elapsed = null)
        {
            var cap = limit ?? DefaultLimit;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Tests can supply their own clock; otherwise the elapsed time comes from a stopwatch
            // started on this call.
            var time = elapsed ?? (() => watch.Elapsed);
            var count = 0;
            var scanned = 0;
            var root = Path.GetFullPath(quarantineRoot);
            // A missing quarantine folder counts as a complete scan with zero tracks.
            if (!Directory.Exists(root)) return new(KindName(kind), id, 0, 0, Complete: true);
            // Only direct sub-folders are searched, and files lying directly in the root are not
            // read; the ordinal ordering makes the scanned set the same on every run.
            foreach (var subFolder in Directory.EnumerateDirectories(root).OrderBy(f => f, StringComparer.Ordinal))
                foreach (var file in Directory.EnumerateFiles(subFolder, "*.metadata.json")
                    .OrderBy(f => f, StringComparer.Ordinal))
                {
                    // The limit is checked before each file, so a slow read can run past it; for
                    // example, with a 5 s limit and 5.1 s elapsed at the 40th file, the result has
                    // Scanned 39 and Tracks null.
                    if (time() > cap) return new(KindName(kind), id, null, scanned, Complete: false);
                    scanned++;
                    // A sidecar that yields no metadata still counts as scanned but never matches.
                    var md = TrackMetadata.ReadAsStored(file)?.WithBoundProfiles(index);
                    // Tags are matched against the stored TagIds; styles and set times are matched
                    // against the bound profile ids, and all comparisons are ordinal.
                    var match = kind == DefinitionKind.Tag
                        ? (md?.TagIds ?? Array.Empty<string>()).Contains(id, StringComparer.Ordinal)
                        : (md?.DjingStyleProfiles ?? Array.Empty<DjingStyleProfile>())
                            .Any(p => (kind == DefinitionKind.Style ? p.StyleId : p.SetTimeId) == id);
                    if (match) count++;
                }
            return new(KindName(kind), id, count, scanned, Complete: true);
        }
    }
}
