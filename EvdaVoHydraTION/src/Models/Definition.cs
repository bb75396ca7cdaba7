/*
 * Reconciles tag definitions (id, name, description, optional colour, log of former names) across
 * incoming edits, saved state and the names that imported tracks reference. Three name keys are
 * used for comparison: NameKey keeps the rename log free of repeats, DuplicateKey detects
 * duplicate incoming names, and TagKey gives a tag its identity for merging, clash checks and id
 * hashing. TagDefinitionsForSave is the broadest path: it trims incoming definitions, assigns ids
 * through FreeTagId, rebuilds each rename log with WithRenameHistory, then reports the first
 * problem from FirstDuplicateTagName and, failing that, FirstFormerTagNameClash. Every method
 * returns new lists or record copies, and only its own local lists are mutated.
 */
namespace EvdaVo.HydraTION.Models;

/// <summary>
/// PreviousNames set to null means the tag has no former names, and every method here reads it as
/// empty through `?? []`. Because it is a List, record equality compares the list reference, not
/// its contents.
/// </summary>
public sealed record Definition(string Id, string Name, string Description, string? Color = null, List<string>? PreviousNames = null)
{
    /// <summary>Returns a copy whose previous-name log holds the previous names of <paramref name="stored"/>
    /// followed by its name, normalized. Blank names, the current name and repeats are skipped; the log is
    /// <c>null</c> when nothing is left.</summary>
    public Definition WithRenameHistory(Definition? stored)
    {
        // Previous names from the stored entry go in first and its current name goes in last, so
        // the most recent former name ends the log.
        List<string> history = [];
        void Add(string name)
        {
            var key = DefinitionIndex.NameKey(name);
            // Repeats are detected by NameKey rather than by exact string. The current name is
            // excluded, so renaming back to an old name removes it from the log. Example: stored
            // Name "A" with PreviousNames ["B"], and this Name "B": "B" is skipped and "A" is
            // added, giving ["A"].
            if (key.Length > 0 && key != DefinitionIndex.NameKey(Name) && !history.Any(h => DefinitionIndex.NameKey(h) == key))
            {
                history.Add(EvdaVo.HydraTION.Tags.TagRules.NormalizeSetTime(name));
            }
        }
        foreach (var previous in stored?.PreviousNames ?? [])
        {
            Add(previous);
        }
        // This record's own PreviousNames are always replaced, never merged. With a null stored
        // entry the copy comes out with a null log.
        if (stored is not null)
        {
            Add(stored.Name);
        }
        return this with { PreviousNames = history.Count > 0 ? history : null };
    }

    /// <summary>First incoming name (normalized) whose name key another incoming definition shares. A
    /// definition whose stored counterpart (same id) still carries that name is excepted; <c>null</c>
    /// when the lot is free.</summary>
    public static string? FirstDuplicateName(
        IReadOnlyList<Definition> incoming,
        IReadOnlyList<Definition> stored)
    {
        // Nulls and blank names are filtered out before indexing, so i and j refer to positions in
        // this filtered list.
        var list = (incoming ?? Array.Empty<Definition>()).Where(d => d is not null && !string.IsNullOrWhiteSpace(d.Name)).ToList();
        // TryAdd keeps the first stored definition for each id and ignores later repeats. Ids are
        // compared ordinally.
        var storedById = new Dictionary<string, Definition>(StringComparer.Ordinal);
        foreach (var d in stored ?? [])
        {
            if (!string.IsNullOrWhiteSpace(d.Id))
            {
                storedById.TryAdd(d.Id, d);
            }
        }
        for (var i = 0; i < list.Count; i++)
        {
            var key = DefinitionIndex.NameKey(list[i].Name);
            // A stored definition with the same id is excepted only while it carries the same
            // name: a name it has given up (surviving as a previous name) frees up for another
            // definition to claim.
            var ownStored = !string.IsNullOrWhiteSpace(list[i].Id)
                && storedById.TryGetValue(list[i].Id, out var theirStored)
                && DefinitionIndex.NameKey(theirStored.Name) == key;
            // Each entry is compared with every other entry, which is quadratic. When two entries
            // share a key and neither is excepted, the earlier one is returned. Example: incoming
            // (id1 "Rock") and (id2 "rock") with the same NameKey, and stored id1 named "Rock":
            // id1 is excepted, and id2 is reported unless stored id2 also carries that key.
            if (!ownStored && list.Where((_, j) => j != i).Any(o => DefinitionIndex.NameKey(o.Name) == key))
            {
                return EvdaVo.HydraTION.Tags.TagRules.NormalizeSetTime(list[i].Name);
            }
        }
        return null;
    }

    /// <summary>Canonical identity of a tag name: set-family times normalized first — so a
    /// date/time tag is keyed together with the embedded hashtag it builds — hashing what can hash,
    /// and keying names without letters or digits under "NAME:".</summary>
    public static string TagKey(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var trimmed = EvdaVo.HydraTION.Tags.TagRules.NormalizeSetTime(name);
        return trimmed.Any(char.IsLetterOrDigit)
            ? EvdaVo.HydraTION.Export.AudioTagWriter.Hashtag(trimmed).ToUpperInvariant()
            : "NAME:" + trimmed.ToUpperInvariant();
    }

    /// <summary>First incoming name (normalized) whose duplicate key
    /// (<c>TagNameValidation.DuplicateKey</c>) another incoming definition shares. A definition whose
    /// stored counterpart (same id) still carries a colliding name is excepted; <c>null</c> when the lot
    /// is free.</summary>
    public static string? FirstDuplicateTagName(
        IReadOnlyList<Definition> incoming,
        IReadOnlyList<Definition> stored)
    {
        var list = (incoming ?? Array.Empty<Definition>()).Where(d => d is not null && !string.IsNullOrWhiteSpace(d.Name)).ToList();
        var storedById = new Dictionary<string, Definition>(StringComparer.Ordinal);
        foreach (var d in stored ?? [])
        {
            if (!string.IsNullOrWhiteSpace(d.Id))
            {
                storedById.TryAdd(d.Id, d);
            }
        }
        for (var i = 0; i < list.Count; i++)
        {
            // Same structure as FirstDuplicateName, but every comparison uses DuplicateKey instead
            // of NameKey.
            var key = EvdaVo.HydraTION.Tags.TagNameValidation.DuplicateKey(
                list[i].Name);
            // Excepted only while the stored sibling's name still collides — see
            // FirstDuplicateName for why a freed name may be taken over by another tag.
            var ownStored = !string.IsNullOrWhiteSpace(list[i].Id)
                && storedById.TryGetValue(list[i].Id, out var theirStored)
                && EvdaVo.HydraTION.Tags.TagNameValidation.DuplicateKey(
                    theirStored.Name) == key;
            if (!ownStored && list.Where((_, j) => j != i).Any(o => EvdaVo.HydraTION.Tags.TagNameValidation.DuplicateKey(
                    o.Name) == key))
            {
                return EvdaVo.HydraTION.Tags.TagRules.NormalizeSetTime(
                    list[i].Name);
            }
        }
        return null;
    }

    /// <summary>First tag whose current name another tag (with a different id) still lists as a previous
    /// name, so the two would be confused for one another once exported. Returns <c>null</c> when every
    /// tag is distinguishable.</summary>
    /// <remarks>A tag whose stored counterpart (same id) already carries the same key is skipped.</remarks>
    public static (string Current, string Collides)? FirstFormerTagNameClash(
        IReadOnlyList<Definition> incoming,
        IReadOnlyList<Definition> stored)
    {
        var list = (incoming ?? Array.Empty<Definition>()).Where(d =>
            d is not null && !string.IsNullOrWhiteSpace(d.Name)).ToList();
        var storedById = new Dictionary<string, Definition>(StringComparer.Ordinal);
        foreach (var d in stored ?? [])
        {
            if (!string.IsNullOrWhiteSpace(d.Id))
            {
                storedById.TryAdd(d.Id, d);
            }
        }
        for (var i = 0; i < list.Count; i++)
        {
            var d = list[i];
            // Here identity is TagKey, the same key that previous names are matched against below.
            var key = TagKey(d.Name);
            var ownStored = !string.IsNullOrWhiteSpace(d.Id)
                && storedById.TryGetValue(d.Id, out var theirStored)
                && TagKey(theirStored.Name) == key;
            if (ownStored)
            {
                continue;
            }
            // Other entries with the same id are ignored, since a tag cannot clash with itself. An
            // entry without an id is checked against all the others.
            var collide = list.Where((o, j) => j != i && (string.IsNullOrWhiteSpace(d.Id) || o.Id != d.Id))
                .FirstOrDefault(o => (o.PreviousNames ?? []).Any(p =>
                    TagKey(p) == key));
            if (collide is not null)
            {
                // Returns the normalized current name together with the other tag's name as
                // stored.
                return (EvdaVo.HydraTION.Tags.TagRules.NormalizeSetTime(d.Name), collide.Name);
            }
        }
        return null;
    }

    /// <summary>Reconciles the saved tag definitions with the tag names the imported tracks reference. A
    /// definition whose name an earlier one already holds is folded into that one as a previous name, and
    /// a name the lot already knows, by current or previous name, never asks for a second definition:
    /// importing the same crate twice leaves the lot as it is.</summary>
    public static List<Definition> ReconcileTagDefinitions(IEnumerable<Definition> definitions, IEnumerable<string> names)
    {
        var result = new List<Definition>();

        // PlainOwnerOfName matches current names only and is used for saved definitions.
        // OwnerOfName also matches former names and is used for imported names.
        Definition? PlainOwnerOfName(string key) => result.FirstOrDefault(d => TagKey(d.Name) == key);
        Definition? OwnerOfName(string key) => result.FirstOrDefault(d =>
            TagKey(d.Name) == key || (d.PreviousNames ?? []).Any(p => TagKey(p) == key));

        // Ownership is decided by TagKey, but the log check uses NameKey. A name is therefore
        // appended only if its NameKey differs from the owner's current name and from every logged
        // name.
        void RecordPreviousName(Definition owner, string name)
        {
            var key = DefinitionIndex.NameKey(name);
            if (key.Length > 0 && key != DefinitionIndex.NameKey(owner.Name)
                && !(owner.PreviousNames ?? []).Any(p => DefinitionIndex.NameKey(p) == key))
            {
                // The owner is replaced by position. IndexOf finds it because it was taken from
                // result itself, and records compare by value.
                result[result.IndexOf(owner)] = owner with
                {
                    PreviousNames = [.. owner.PreviousNames ?? [], EvdaVo.HydraTION.Tags.TagRules.NormalizeSetTime(name)]
                };
            }
        }

        foreach (var definition in definitions ?? [])
        {
            // Definitions without an id or name are dropped, and for a repeated id only the first
            // one is kept.
            if (definition is not null && !string.IsNullOrWhiteSpace(definition.Id) && !string.IsNullOrWhiteSpace(definition.Name)
                && !result.Any(r => r.Id == definition.Id))
            {
                // The name is normalized and a missing description kept blank. A name the lot repeated is
                // taken by its first definition; the extra is dropped and its name recorded there.
                var normalized = definition with { Name = EvdaVo.HydraTION.Tags.TagRules.NormalizeSetTime(definition.Name), Description = definition.Description ?? "" };
                var owner = PlainOwnerOfName(TagKey(normalized.Name));
                if (owner is not null)
                {
                    RecordPreviousName(owner, normalized.Name);
                }
                else
                {
                    result.Add(normalized);
                }
            }
        }
        foreach (var name in names ?? [])
        {
            // Names that share a hashtag — differing only in accents, case, or punctuation — are one tag;
            // the first spelling met is kept and later ones are recorded as previous names.
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }
            // Example: importing a name that is already an existing tag's former name maps to that
            // tag, so a second definition is not created.
            var key = TagKey(name);
            var owner = OwnerOfName(key);
            if (owner is not null)
            {
                RecordPreviousName(owner, name);
            }
            else
            {
                // The id comes from FreeTagId checked against result only. Two keys whose hashes
                // collide therefore get distinct ids through the "#2" rehash.
                result.Add(new Definition(FreeTagId(key, result), EvdaVo.HydraTION.Tags.TagRules.NormalizeSetTime(name), ""));
            }
        }
        return result;
    }

    /// <summary>The deterministic id a brand-new tag gets from search sync or import: "t" followed by a
    /// hash of its <see cref="TagKey"/>, stable across devices — every device syncs the same id for the
    /// same tag.</summary>
    public static string DeterministicTagId(string tagKey)
    {
        // SHA-256 over the UTF-8 bytes, shown as hex. The first seven characters are kept and
        // lowercased, so every id is "t" plus seven hex digits. That is 28 bits, so collisions can
        // happen and FreeTagId handles them.
        var hash = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(tagKey))).Substring(0, 7).ToLowerInvariant();
        return "t" + hash;
    }

    /// <summary>The deterministic id itself when nothing takes it, otherwise the first of its rehashes
    /// that is free.</summary>
    private static string FreeTagId(string tagKey, IReadOnlyCollection<Definition> taken)
    {
        var id = DeterministicTagId(tagKey);
        // Tries the key, then key#2, key#3 and so on. The loop ends only once no definition in
        // taken has the id.
        for (var retry = 2; taken.Any(d => d.Id == id); retry++)
        {
            id = DeterministicTagId(tagKey + "#" + retry);
        }
        return id;
    }

    /// <summary>Builds the saveable tag list. With <paramref name="incoming"/> definitions, each is trimmed,
    /// repeated ids are skipped, id-less ones take a free deterministic id, and the stored rename history is
    /// carried over; names nothing in the lot knows are appended as new tags. Without them, the lot is built
    /// from <paramref name="names"/>, reusing a stored definition with the same key. <paramref name="duplicate"/>
    /// is the first incoming name that duplicates or clashes with another, or <c>null</c>.</summary>
    public static List<Definition> TagDefinitionsForSave(IReadOnlyList<Definition>? incoming,
        IReadOnlyList<string>? names, IReadOnlyList<Definition> stored, out string? duplicate)
    {
        duplicate = null;
        var storedList = stored ?? [];
        var result = new List<Definition>();
        // Two modes: incoming definitions take priority, and names alone are used only when
        // incoming is null. An empty incoming list still takes the first branch.
        if (incoming is not null)
        {
            foreach (var definition in incoming)
            {
                if (definition is null || string.IsNullOrWhiteSpace(definition.Name))
                {
                    continue;
                }
                var name = definition.Name.Trim();
                // A blank id becomes empty, which triggers id generation below.
                var id = string.IsNullOrWhiteSpace(definition.Id) ? "" : definition.Id.Trim();
                // The first definition with a given id wins, and later ones are skipped.
                if (id.Length > 0 && result.Any(r => r.Id == id))
                {
                    continue;
                }
                if (id.Length == 0)
                {
                    // The free id is checked against stored entries too. A generated id that
                    // matched a stored tag would inherit that tag's rename log in
                    // WithRenameHistory.
                    id = FreeTagId(TagKey(name), [.. result, .. storedList]);
                }
                // The rename log is rebuilt only from the stored entry with the same id, and the
                // incoming definition's own PreviousNames are not read.
                result.Add(new Definition(id, name, definition.Description?.Trim() ?? ""
                    ).WithRenameHistory(storedList.FirstOrDefault(s => s.Id == id)));
            }
            // The duplicate check runs on the incoming list with names trimmed, including entries
            // that were skipped above for a repeated id.
            duplicate = FirstDuplicateTagName(incoming.Where(d => d is not null)
                .Select(d => d with { Name = d.Name?.Trim() ?? "" }).ToList(), storedList);
            // The clash check runs only when no duplicate was found. It checks the built result,
            // whose former names come from stored entries.
            duplicate ??= FirstFormerTagNameClash(result, storedList)?.Current;
            foreach (var name in names ?? [])
            {
                var trimmed = (name ?? "").Trim();
                var key = TagKey(trimmed);
                // A name is appended only when no entry holds its key as a current or former name,
                // so importing a former name does not bring back an old tag.
                if (key.Length > 0 && !result.Any(r => TagKey(r.Name) == key || HadName(r, key)))
                {
                    result.Add(new Definition(FreeTagId(key, [.. result, .. storedList]), trimmed, ""));
                }
            }
            return result;
        }
        foreach (var name in names ?? [])
        {
            var trimmed = (name ?? "").Trim();
            var key = TagKey(trimmed);
            if (key.Length == 0 || result.Any(r => TagKey(r.Name) == key))
            {
                continue;
            }
            // A reused stored definition keeps its id and takes the trimmed spelling.
            // WithRenameHistory(saved) logs the saved name unless it shares a NameKey with the new
            // spelling.
            var saved = storedList.FirstOrDefault(s => TagKey(s.Name) == key);
            result.Add(saved is not null
                ? (saved with { Name = trimmed }).WithRenameHistory(saved)
                : new Definition(FreeTagId(key, [.. result, .. storedList]), trimmed, ""));
        }
        // A new entry whose name another entry still lists as a previous name is dropped.
        var fresh = new HashSet<string>(result.Where(r => storedList.All(s => s.Id != r.Id)).Select(r => r.Id), StringComparer.Ordinal);
        result.RemoveAll(r => fresh.Contains(r.Id) && result.Any(o => o.Id != r.Id && HadName(o, TagKey(r.Name))));
        return result;
    }

    /// <summary>Whether one of the definition's previous names has the given tag key.</summary>
    private static bool HadName(Definition d, string key)
    {
        // The TagKey of each former name is recomputed on every call, nothing is cached.
        return (d.PreviousNames ?? []).Any(p => TagKey(p) == key);
    }
}
