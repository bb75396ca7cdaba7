/*
 * Builds per-kind lookup tables for styles, set times and tags from one settings snapshot and
 * resolves names or ids on stored entries to the current definitions. Each Table indexes
 * definitions by Id, by current name key and by former name key, and records clashes in a shared
 * duplicate list. Bind and BindTags use these tables to rewrite profiles and tag lists with
 * current names and known Ids. DefinitionIndexSource caches one index per observed state of the
 * settings file and rebuilds it when the file's existence, write time or size changes. It also
 * passes any duplicates found to an optional callback.
 */
using EvdaVo.HydraTION.Tags;

namespace EvdaVo.HydraTION.Models
{
    /// <summary>
    /// Definicje Style/SetTime/Tag z JEDNEGO snapshotu settings.json, z mapą Id → definicja.
    ///
    /// Id jest kluczem wiązania. Nazwa (bieżąca lub poprzednia) jest kluczem dla wpisów,
    /// których Id nie jest znane.
    /// </summary>
    public sealed class DefinitionIndex
    {
        /// <summary>
        /// Filled in the constructor for Style, SetTime and Tag only; looking up a kind not added
        /// here would throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<DefinitionKind, Table> _tables;
        private Table _styles => _tables[DefinitionKind.Style];
        private Table _setTimes => _tables[DefinitionKind.SetTime];

        public DefinitionIndex(IEnumerable<Definition> styles, IEnumerable<Definition> setTimes,
            IEnumerable<Definition>? tags = null)
        {
            // One list is shared by all three tables, so clashes are collected in build order:
            // styles, then set times, then tags.
            var duplicates = new List<string>();
            // Styles and set times share NameKey, tags use Definition.TagKey, and a null tag list
            // becomes an empty table.
            _tables = new Dictionary<DefinitionKind, Table>
            {
                [DefinitionKind.Style] = new(styles, "DjingStyles", duplicates, NameKey),
                [DefinitionKind.SetTime] = new(setTimes, "SetTimes", duplicates, NameKey),
                [DefinitionKind.Tag] = new(tags ?? [], "Tags", duplicates, Definition.TagKey)
            };
            Duplicates = duplicates;
        }

        /// <summary>
        /// For an unknown definition this gives back the given name with a null id.
        /// </summary>
        public (string? name, string? id) Resolve(DefinitionKind kind, string? name, string? id)
            => _tables[kind].Resolve(name, id);

        /// <summary>
        /// Id lookup is ordinal and case-sensitive; a null id is always false.
        /// </summary>
        public bool Has(DefinitionKind kind, string? id)
            => id is not null && _tables[kind].ById.ContainsKey(id);

        public Definition? ByAnyName(DefinitionKind kind, string? name)
            => _tables[kind].ByAnyName(name);

        /// <summary>
        /// Missing lists in the settings are treated as empty.
        /// </summary>
        public static DefinitionIndex From(AppSettings settings) => new(
            settings.DjingStyles ?? new(),
            settings.SetTimes ?? new(),
            settings.TagDefinitions ?? new());

        /// <summary>
        /// Konflikty wykryte przy budowie: dwie definicje z tą samą nazwą lub tą samą POPRZEDNIĄ
        /// nazwą. Wiązanie po nazwie jest wtedy niejednoznaczne i bierze pierwszą wpisaną.
        /// </summary>
        public IReadOnlyList<string> Duplicates { get; }

        /// <summary>Klucz nazwy: znormalizowana nazwa, bez wielkości liter.</summary>
        public static string NameKey(string? name) =>
            string.IsNullOrWhiteSpace(name) ? "" : TagRules.NormalizeSetTime(name!).ToUpperInvariant();

        /// <summary>Profil z bieżącą nazwą wyprowadzoną z Id.</summary>
        public DjingStyleProfile Bind(DjingStyleProfile p)
        {
            // The style is always resolved, while the set time is resolved only when the profile
            // has a set-time name or id; otherwise both set-time fields become null.
            var (styleName, styleId) = _styles.Resolve(p.Style, p.StyleId);
            var (setTimeName, setTimeId) = p.SetTime is not null || p.SetTimeId is not null
                ? _setTimes.Resolve(p.SetTime, p.SetTimeId)
                : (null, null);
            // StyleId takes the resolved id, so an id matching neither an Id nor a name becomes
            // null; Style falls back to the stored name only when resolution returns no name.
            return p with { Style = styleName ?? p.Style, StyleId = styleId, SetTime = setTimeName, SetTimeId = setTimeId };
        }

        /// <summary>
        /// Tagi wiązane po Id do ich BIEŻĄCEJ nazwy. Wyrównana lista identyfikatorów jest dopasowywana
        /// po pozycji; powtórzenia Id lub klucza nazwy są pomijane. Nieznane Id zapisuje się jako pusty.
        /// </summary>
        public (IReadOnlyList<string>? tags, IReadOnlyList<string>? tagIds) BindTags(
            IReadOnlyList<string>? tags, IReadOnlyList<string>? tagIds)
        {
            // A null or empty tag list is returned unchanged, with no id list.
            if (tags is null || tags.Count <= 0)
                return (tags, null);

            // Ids are paired by position only when both lists have the same length; for example, 3
            // tags with 2 ids are resolved by name alone.
            var ids = tagIds?.Count == tags.Count ? tagIds : null;
            var bound = new List<string>(tags.Count);
            var boundIds = new List<string>(tags.Count);
            var seenIds = new HashSet<string>(StringComparer.Ordinal);
            var seenKeys = new HashSet<string>(StringComparer.Ordinal);

            for (var i = 0; i < tags.Count; i++)
            {
                var (name, id) = Resolve(DefinitionKind.Tag, tags[i], ids is not null ? ids[i] : null);
                // The original text is kept when resolution gives no name.
                name ??= tags[i];
                var key = Definition.TagKey(name);
                // For example, if "Old Deep" is a former name of the tag now called "Deep", the
                // tags "Deep" and "Old Deep" resolve to the same id, and the second one is dropped
                // here.
                if (id is not null && seenIds.Contains(id)) continue;
                if (key.Length > 0 && seenKeys.Contains(key)) continue;
                if (id is not null) seenIds.Add(id);
                if (key.Length > 0) seenKeys.Add(key);
                bound.Add(name);
                // An empty string keeps boundIds aligned with bound for tags with no known Id.
                boundIds.Add(id ?? "");
            }
            return (bound, boundIds);
        }

        public bool HasStyle(string? id) => Has(DefinitionKind.Style, id);

        public bool HasSetTime(string? id) => Has(DefinitionKind.SetTime, id);

        public Definition? SetTimeByAnyName(string name) => ByAnyName(DefinitionKind.SetTime, name);

        // Jedna tabela dla każdego rodzaju definicji: wiązanie po Id, nazwie i poprzedniej nazwie.
        private sealed class Table
        {
            /// <summary>
            /// Turns a name into its lookup key; an empty key means there is nothing to match.
            /// </summary>
            private readonly Func<string?, string> _key;
            /// <summary>
            /// Only the first definition with a given Id is kept here.
            /// </summary>
            public readonly Dictionary<string, Definition> ById = new(StringComparer.Ordinal);
            private readonly Dictionary<string, Definition> _byName = new(StringComparer.Ordinal);
            // Poprzednia nazwa wskazuje BIEŻĄCĄ definicję: po zmianie nazwy wpis ze starą nazwą
            // spina się z nią.
            private readonly Dictionary<string, Definition> _byPrevious = new(StringComparer.Ordinal);

            public Table(IEnumerable<Definition> definitions, string list, List<string> duplicates,
                Func<string?, string> keyOf)
            {
                _key = keyOf;
                // Definitions that are null or have a blank Id are skipped completely, so they
                // cannot be found by name either.
                var defs = definitions.Where(d => d is not null && !string.IsNullOrWhiteSpace(d.Id)).ToList();
                foreach (var d in defs)
                {
                    ById.TryAdd(d.Id, d);
                    // When two definitions share a name key, only the first is stored under that
                    // key, and the clash is reported.
                    if (!_byName.TryAdd(_key(d.Name), d))
                        duplicates.Add($"{list}: „{d.Name}” (Id {d.Id}) powtarza nazwę wcześniejszej definicji — wiązanie po nazwie bierze pierwszą");
                }
                // This runs as a second pass after every current name is indexed, so a former name
                // that equals any current name is ignored and the current name wins.
                foreach (var d in defs)
                    foreach (var previous in d.PreviousNames ?? new List<string>())
                    {
                        var key = _key(previous);
                        if (key.Length == 0 || _byName.ContainsKey(key)) continue;
                        // A former name listed twice on the same definition is not reported; only
                        // a second definition claiming it is reported.
                        if (!_byPrevious.TryAdd(key, d) && _byPrevious[key].Id != d.Id)
                            duplicates.Add($"{list}: poprzednia nazwa „{previous}” należy do dwóch definicji — wiązanie bierze pierwszą ({_byPrevious[key].Id})");
                    }
            }

            public (string? name, string? id) Resolve(string? name, string? id)
            {
                // A known Id always wins, so the name is consulted only when the id is blank or
                // not in the table.
                if (!string.IsNullOrWhiteSpace(id) && ById.TryGetValue(id!, out var byId)) return (byId.Name, byId.Id);
                var key = _key(name);
                // Current names are checked before former names.
                if (key.Length > 0 && (_byName.TryGetValue(key, out var byName) || _byPrevious.TryGetValue(key, out byName))) return (byName.Name, byName.Id);
                // Nieznana definicja (brak w settings): zostaje nazwa, bez fałszywego Id.
                return (name, null);
            }

            /// <summary>
            /// Uses the same name lookup as Resolve but returns the definition itself, or null when
            /// nothing matches.
            /// </summary>
            public Definition? ByAnyName(string? name)
            {
                var key = _key(name);
                return key.Length > 0 && (_byName.TryGetValue(key, out var d) || _byPrevious.TryGetValue(key, out d))
                    ? d : null;
            }
        }
    }

    /// <summary>
    /// Źródło indeksu z invalidacją po mtime/size settings.json. Dzięki temu zmiana pliku
    /// jest widoczna bez restartu.
    /// </summary>
    public sealed class DefinitionIndexSource(
        string settingsPath,
        Func<AppSettings> load,
        Action<IReadOnlyList<string>>? duplicates = null)
    {
        /// <summary>
        /// Optional callback that receives the duplicate list after a rebuild that found clashes.
        /// </summary>
        private readonly Action<IReadOnlyList<string>>? _duplicates = duplicates;
        private readonly object _lock = new();
        /// <summary>
        /// Null means nothing has been built yet or Invalidate was called; a missing file is stored
        /// as a separate state, so creating or deleting the file also triggers a rebuild.
        /// </summary>
        private (DateTime mtime, long size, bool exists)? _seen;
        private DefinitionIndex? _index;

        /// <summary>
        /// Wymusza przebudowę PRZY NASTĘPNYM zapytaniu.
        /// </summary>
        public void Invalidate() { lock (_lock) _seen = null; }

        /// <summary>
        /// The file is checked outside the lock; the snapshot is compared and the index rebuilt
        /// under it, so concurrent callers share one build.
        /// </summary>
        public DefinitionIndex Current()
        {
            var fi = new FileInfo(settingsPath);
            var seen = fi.Exists
                ? (mtime: fi.LastWriteTimeUtc, size: fi.Length, exists: true)
                : (mtime: DateTime.MinValue, size: 0L, exists: false);
            lock (_lock)
            {
                if (_seen is { } old && old.exists == seen.exists && old.mtime == seen.mtime && old.size == seen.size)
                    return _index!;
                var built = Build(fi.Exists);
                if (built is null) return _index!;
                _index = built;
                // This is set only after Build returns, so an exception from load leaves the old
                // snapshot in place and the next call tries again.
                _seen = seen;
                // Raportowane przy każdej przebudowie z konfliktami; cache bez zmiany pliku
                // nie wywołuje callbacka ponownie.
                if (_index?.Duplicates is { Count: > 0 })
                {
                    // An exception thrown by the callback is swallowed so the new index is still
                    // returned; the callback runs while the lock is held.
                    try { _duplicates?.Invoke(_index.Duplicates); } catch { }
                }
                return _index;
            }
        }

        /// <summary>
        /// An existing file that fails the readability check, or whose check throws an I/O or
        /// access error, yields null without calling load; a missing file still goes to load.
        /// </summary>
        private DefinitionIndex? Build(bool exists)
        {
            try
            {
                if (exists && !AppSettings.IsReadable(settingsPath)) return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
            return DefinitionIndex.From(load());
        }
    }
}
