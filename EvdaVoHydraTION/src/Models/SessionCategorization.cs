/*
 * Decides whether a track's metadata is fully categorized against a dictionary built from app
 * settings. From collects style and set-time names, normalized by DefinitionIndex.NameKey, plus
 * the kreacja, style and set-time ids. IsCategorized checks the track's kreacje against those ids
 * and runs IsComplete on each style profile, which calls HasStyle and HasSetTime.
 */
using System.Linq;

namespace EvdaVo.HydraTION.Models
{
    // The dictionary's names: a Definition's PreviousNames are accepted wherever one
    // of its names is - the historical vocabulary is part of the dictionary - and the
    // ids of kreacje, styles and set times always are.
    public sealed record CategorizationDictionary(
        IReadOnlySet<string> StyleNames,
        IReadOnlySet<string> SetTimeNames,
        IReadOnlySet<string> KreacjaIds,
        IReadOnlySet<string>? StyleIds = null,
        IReadOnlySet<string>? SetTimeIds = null)
    {
        /// <summary>
        /// With no names and null id sets, HasStyle and HasSetTime are always false, so
        /// IsCategorized never succeeds against Empty even though its kreacja check passes.
        /// </summary>
        public static CategorizationDictionary Empty { get; } =
            new(new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), null, null);

        public static CategorizationDictionary From(AppSettings settings) => new(
            Names(settings.DjingStyles ?? new()),
            Names(settings.SetTimes ?? new()),
            settings.Kreacje.Select(d => d.Id).ToHashSet(StringComparer.Ordinal),
            (settings.DjingStyles ?? new()).Select(d => d.Id).ToHashSet(StringComparer.Ordinal),
            (settings.SetTimes ?? new()).Select(d => d.Id).ToHashSet(StringComparer.Ordinal));

        /// <summary>
        /// Names whose key comes out empty are dropped.
        /// </summary>
        private static HashSet<string> Names(IEnumerable<Definition> definitions) =>
            definitions.SelectMany(d => (d.PreviousNames ?? new()).Prepend(d.Name))
                .Select(DefinitionIndex.NameKey).Where(k => k.Length > 0)
                .ToHashSet(StringComparer.Ordinal);

        // A profile value resolves by ID first, then by name (any of the name's renames)
        // - both forms are valid t-tag/D-tag content.
        internal bool HasStyle(DjingStyleProfile p) => Known(p.StyleId, StyleIds, p.Style, StyleNames);
        internal bool HasSetTime(DjingStyleProfile p) => Known(p.SetTimeId, SetTimeIds, p.SetTime, SetTimeNames);

        private static bool Known(string? id, IReadOnlySet<string>? ids, string? name, IReadOnlySet<string> names)
        {
            // Ids compare ordinally and exactly; a null id or null id set goes straight to the
            // name check.
            if (id is not null && ids is not null && ids.Contains(id)) return true;
            var key = DefinitionIndex.NameKey(name);
            // A blank name is never known. The scan re-keys each stored entry, so a set holding
            // raw names still matches.
            return key.Length > 0 && (names.Contains(key) || names.Any(n => DefinitionIndex.NameKey(n) == key));
        }
    }

    // What "done" means for a track:
    //
    //   Kreacja ID ∈ known K IDs  (always met when no K IDs are known)
    //   AND there exists a <DjingStyleProfiles> entry with:
    //     Style ∈ dictionary  AND  Strength ∈ 1–3  AND  Energy ∈ 1–3
    //     AND  Rate ∈ 1–5  AND  SetTime ∈ dictionary
    public static class SessionCategorization
    {
        public static bool IsCategorized(TrackMetadata? metadata, CategorizationDictionary dictionary)
        {
            if (metadata is null) return false;
            // Null entries are skipped and one known id among several suffices.
            var kreacjaKnown = dictionary.KreacjaIds.Count == 0
                || (metadata.Kreacje ?? Array.Empty<string>()).Any(id => id is not null && dictionary.KreacjaIds.Contains(id));
            return kreacjaKnown && (metadata.DjingStyleProfiles ?? Array.Empty<DjingStyleProfile>()).Any(p => IsComplete(p, dictionary));
        }

        /// <summary>
        /// A profile that resolves by StyleId alone still fails when its Style text is blank; the
        /// same holds for SetTime.
        /// </summary>
        public static bool IsComplete(DjingStyleProfile? profile, CategorizationDictionary dictionary) =>
            profile is not null
            && !string.IsNullOrWhiteSpace(profile.Style) && dictionary.HasStyle(profile)
            && InScale(profile.Strength, 3) && InScale(profile.Energy, 3) && InScale(profile.Rate, 5)
            && !string.IsNullOrWhiteSpace(profile.SetTime) && dictionary.HasSetTime(profile);

        /// <summary>
        /// Accepts 1 through max inclusive: with max 3, 0 and 4 fail, 3 passes, and null fails
        /// because the pattern never matches.
        /// </summary>
        private static bool InScale(int? value, int max) => value is >= 1 and var v && v <= max;
    }
}
