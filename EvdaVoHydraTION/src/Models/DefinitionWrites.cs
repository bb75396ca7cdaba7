/*
 * Applies create, update, delete and reorder requests to one of four definition lists held in an
 * immutable AppSettings record, and answers with a DefinitionWriteResult that carries the status
 * and the settings to save. Of reads a list, treating a missing list as empty, and each operation
 * edits its own copy. For create and update, Gate checks the whole candidate list against the
 * resident one. With then writes the copy back through a with-expression. Invalid, NotFound and
 * Unchanged answers return the stored record itself, so only a Saved answer carries a record that
 * needs persisting.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using EvdaVo.HydraTION.Tags;

namespace EvdaVo.HydraTION.Models;

/// <summary>
/// The outcome of one <see cref="DefinitionWrites"/> operation: the status and, on success, the
/// settings record to save. A client key that already names a saved definition answers
/// <see cref="DefinitionWriteStatus.Unchanged"/> with that definition, so a retried create is not a failure.
/// </summary>
public sealed record DefinitionWriteResult(
    DefinitionWriteStatus Status,
    AppSettings Settings,
    Definition? Definition = null,
    string? RenamedFrom = null,
    string? Code = null,
    string? Name = null,
    TagNameRejection? TagRejection = null,
    string? FormerNameOf = null);

/// <summary>
/// Create, update, delete and reorder operations on the definition lists (tags, set times, styles, kreacje).
///
/// <para>Every operation validates the whole resulting list: tag names against <see cref="TagNameValidation"/>,
/// duplicate names and former-name clashes, and colors for the lists that carry one.</para>
///
/// <para>The returned settings record is a new value — nothing is mutated in place, so a failure leaves the
/// stored settings untouched.</para>
/// </summary>
public static class DefinitionWrites
{
    /// <summary>
    /// Upper bound on the trimmed client key. Create rejects a longer key as invalid_client_key
    /// before any lookup.
    /// </summary>
    public const int MaxClientKeyLength = 64;

    /// <summary>The wire names the route vocabulary maps onto <see cref="DefinitionList"/>.</summary>
    public static bool TryParse(string? value, out DefinitionList list)
    {
        // Trimming and lower-casing make " SetTime " parse as SetTime, and a null value falls to
        // default. On failure the out value is still Tag, so callers must check the returned bool.
        switch (value?.Trim().ToLowerInvariant())
        {
            case "tag": list = DefinitionList.Tag; return true;
            case "settime": list = DefinitionList.SetTime; return true;
            case "style": list = DefinitionList.Style; return true;
            case "kreacja": list = DefinitionList.Kreacja; return true;
            default: list = DefinitionList.Tag; return false;
        }
    }

    /// <summary>The wire name the route vocabulary speaks: Tag = tag, SetTime = settime, Style = style, Kreacja = kreacja.</summary>
    public static string Name(DefinitionList list) => list switch
    {
        DefinitionList.Tag => "tag",
        DefinitionList.SetTime => "settime",
        DefinitionList.Style => "style",
        _ => "kreacja",
    };

    /// <summary>
    /// Never returns null because a list missing from the settings reads as an empty array, so
    /// callers can call ToList and search without a null check.
    /// </summary>
    public static IReadOnlyList<Definition> Of(AppSettings s, DefinitionList list) => list switch
    {
        DefinitionList.Tag => s.TagDefinitions ?? [],
        DefinitionList.SetTime => s.SetTimes ?? [],
        DefinitionList.Style => s.DjingStyles ?? [],
        _ => s.Kreacje ?? [],
    };

    /// <summary>
    /// Replaces only the named list. For tags the flat Tags name list is rebuilt from the same
    /// items, so both stay in step.
    /// </summary>
    public static AppSettings With(AppSettings s, DefinitionList list, List<Definition> items) => list switch
    {
        DefinitionList.Tag => s with { TagDefinitions = items, Tags = items.Select(d => d.Name).ToList() },
        DefinitionList.SetTime => s with { SetTimes = items },
        DefinitionList.Style => s with { DjingStyles = items },
        _ => s with { Kreacje = items },
    };

    /// <summary>#RRGGBB, lower-cased, or null. The one place a list's color string is judged.</summary>
    public static string? ValidColor(string? c) =>
        c is not null && Regex.IsMatch(c, "^#[0-9a-fA-F]{6}$") ? c.ToLowerInvariant() : null;

    /// <summary>
    /// Only set times and kreacje carry a color. Tags and styles are created with a null color, and
    /// an update leaves their color as it was.
    /// </summary>
    private static bool HasColor(DefinitionList list) => list is DefinitionList.SetTime or DefinitionList.Kreacja;

    /// <summary>
    /// Create is idempotent by client key: a key maps to a stable id, and a definition already saved under
    /// that id is answered as unchanged. Without a key a tag gets its deterministic id from the name, any
    /// other list a fresh random id; either is made free by a numeric suffix if already taken.
    /// </summary>
    public static DefinitionWriteResult Create(AppSettings stored, DefinitionList list, DefinitionInput input)
    {
        var existing = Of(stored, list).ToList();

        // The key is trimmed before the length check. A key of only spaces trims to empty and is
        // then handled as if no key were given.
        string? key = input.ClientKey?.Trim();
        if (key is not null && key.Length > MaxClientKeyLength)
            return Invalid(stored, "invalid_client_key");

        string? id = null;
        if (!string.IsNullOrEmpty(key))
        {
            id = ClientKeyId(list, key);
            // The key lookup runs before the name is checked, so a retried create with an empty
            // name still answers Unchanged with the saved definition.
            var known = existing.FirstOrDefault(d => d.Id == id);
            if (known is not null)
                return new(DefinitionWriteStatus.Unchanged, stored, known);
        }

        var name = input.Name?.Trim() ?? "";
        if (name.Length == 0)
            return Invalid(stored, "definition_name_required");
        var description = input.Description?.Trim() ?? "";
        var color = input.Color;

        // An id derived from the client key is kept exactly as computed. Only a name-derived or
        // random id goes through FreeId. For example, if a tag's deterministic id and that id plus
        // "2" are both taken, the id plus "3" is used.
        id ??= list == DefinitionList.Tag
            ? FreeId(Definition.DeterministicTagId(Definition.TagKey(name)), existing)
            : FreeId(NewId(), existing);

        // A color that fails ValidColor, such as "red", is stored as null instead of failing the
        // create.
        var def = new Definition(id, name, description, HasColor(list) ? ValidColor(color) : null, null);

        // Gate sees the full list with the new entry appended, so a name that clashes with any
        // resident definition is rejected and the stored settings come back untouched.
        var next = existing.Append(def).ToList();
        return Gate(stored, list, next)
            ?? new DefinitionWriteResult(DefinitionWriteStatus.Saved, With(stored, list, next), def);
    }

    public static DefinitionWriteResult Update(AppSettings stored, DefinitionList list, string id, DefinitionInput input)
    {
        var existing = Of(stored, list).ToList();
        int i = existing.FindIndex(d => d.Id == id);
        if (i < 0)
            return new(DefinitionWriteStatus.NotFound, stored);

        var prior = existing[i];
        var name = prior.Name;
        // A null name keeps the current name. A name of only spaces trims to empty and is
        // rejected, and the result reports the prior name.
        if (input.Name is not null)
        {
            name = input.Name.Trim();
            if (name.Length == 0)
                return Invalid(stored, "definition_name_required", name: prior.Name);
        }

        // Null inputs keep the prior values. On colored lists a non-null color always passes
        // through ValidColor, so sending an invalid color clears the color to null rather than
        // keeping the old one.
        var edited = prior with
        {
            Name = name,
            Description = input.Description?.Trim() ?? prior.Description,
            Color = !HasColor(list) ? prior.Color
                : input.Color is null ? prior.Color
                : ValidColor(input.Color),
        };

        // A definition keeps its identity while its name moves; the rename history records the old name.
        var updatedDef = edited.WithRenameHistory(prior);
        // Compares field by field, rename history included, so a request that repeats the current
        // values answers Unchanged and nothing is saved.
        if (Same(updatedDef, prior))
            return new(DefinitionWriteStatus.Unchanged, stored, prior);

        existing[i] = updatedDef;

        // RenamedFrom carries the old name only when the name actually changed. A change to
        // description or color alone leaves it null.
        return Gate(stored, list, existing)
            ?? new DefinitionWriteResult(
                DefinitionWriteStatus.Saved, With(stored, list, existing), updatedDef,
                RenamedFrom: prior.Name != updatedDef.Name ? prior.Name : null);
    }

    public static DefinitionWriteResult Delete(AppSettings stored, DefinitionList list, string id)
    {
        var all = Of(stored, list).ToList();
        var victim = all.FirstOrDefault(x => x.Id == id);
        if (victim is null)
            return new(DefinitionWriteStatus.NotFound, stored);

        // Delete runs no Gate check: once the id is found, the removal is always saved.
        all.Remove(victim);
        return new(DefinitionWriteStatus.Saved, With(stored, list, all), victim);
    }

    public static DefinitionWriteResult Order(AppSettings stored, DefinitionList list, IReadOnlyList<string> ids)
    {
        var existing = Of(stored, list).ToList();
        // Grouping first keeps ToDictionary from throwing when the stored list repeats an id; the
        // first definition with each id stands for it.
        var byId = existing.GroupBy(d => d.Id, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // The submitted order is advisory: known ids lead in the given order (first occurrence wins, so a
        // doubled id cannot occupy two slots), and anything not named — new definitions included — keeps its
        // resident position behind them. A client can never lose a definition by reordering a stale list.
        var taken = new HashSet<string>(StringComparer.Ordinal);
        var reordered = new List<Definition>();
        // A null ids list counts as empty. Nothing is moved and the result is Unchanged.
        foreach (var id in ids ?? [])
        {
            if (id is not null && byId.TryGetValue(id, out var d) && taken.Add(id))
                reordered.Add(d);
        }
        // taken.Add returns false for ids already placed, so only unnamed definitions are
        // appended, in their stored order. For example, stored [a,b,c] with ids [c,x,c] gives
        // [c,a,b]: x is unknown and the second c is ignored.
        reordered.AddRange(existing.Where(d => taken.Add(d.Id)));

        // SequenceEqual uses record equality, so an order identical to the stored one answers
        // Unchanged without building a new settings record.
        if (reordered.Count == existing.Count && reordered.SequenceEqual(existing))
            return new(DefinitionWriteStatus.Unchanged, stored);
        return new(DefinitionWriteStatus.Saved, With(stored, list, reordered));
    }

    /// <summary>
    /// The rule every create and update is held to. Tags must pass the tag-name validation, be unique, and
    /// not clash with another tag's former name; set times, styles and kreacje must have unique names.
    /// Both are judged against the resident definitions of the same list.
    /// </summary>
    private static DefinitionWriteResult? Gate(AppSettings stored, DefinitionList list, List<Definition> next)
    {
        var others = Of(stored, list);           // the resident definitions, persisted order
        switch (list)
        {
            case DefinitionList.Tag:
                // The checks run in turn and only the first failure is reported: an invalid name,
                // then a duplicate name, then a clash with a former name.
                if (TagNameValidation.FirstInvalidDefinition(next, others) is { } rejection)
                    return new(DefinitionWriteStatus.Invalid, stored, Code: "tag_name_invalid", Name: rejection.Name, TagRejection: rejection);
                if (Definition.FirstDuplicateTagName(next, others) is { } existingTagName)
                    return Invalid(stored, "tag_name_exists", existingTagName);

                // A former-name clash uses the same tag_name_exists code as a duplicate.
                // FormerNameOf tells the two apart by naming the tag that once used the name.
                if (Definition.FirstFormerTagNameClash(next, others) is var (formerName, namedFor))
                    return new(DefinitionWriteStatus.Invalid, stored, Code: "tag_name_exists", Name: formerName, FormerNameOf: namedFor);
                break;

            case DefinitionList.SetTime:
            case DefinitionList.Style:
                if (Definition.FirstDuplicateName(next, others) is { } existing)
                    return Invalid(stored, "duplicate_definition_name", name: existing);
                break;

            case DefinitionList.Kreacja:
                if (Definition.FirstDuplicateName(next, others) is { } kreacjeName)
                    return Invalid(stored, "duplicate_definition_name", name: kreacjeName);
                break;
        }

        return null;
    }

    /// <summary>
    /// PreviousNames are compared element by element, with null and empty treated as equal, so a
    /// missing history never counts as a change.
    /// </summary>
    private static bool Same(Definition a, Definition b) =>
        a.Id == b.Id && a.Name == b.Name && a.Description == b.Description
        && a.Color == b.Color && (a.PreviousNames ?? []).SequenceEqual(b.PreviousNames ?? []);

    /// <summary>
    /// Invalid results always return the stored settings, so a rejected request leaves nothing new
    /// to save.
    /// </summary>
    private static DefinitionWriteResult Invalid(AppSettings stored, string code, string? name = null) =>
        new(DefinitionWriteStatus.Invalid, stored, Code: code, Name: name);

    /// <summary>A stable id for a client key: "c" plus the first seven hex digits of its SHA-256 within the list.</summary>
    private static string ClientKeyId(DefinitionList list, string clientKey) =>
        "c" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Name(list) + "\u001F" + clientKey)))
            .Substring(0, 7).ToLowerInvariant();

    /// <summary>
    /// Takes eight characters from a random Guid in N format, which has no hyphens. FreeId resolves
    /// any clash with a resident id.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N").Substring(0, 8);

    /// <summary>The given id, or the id with the first free numeric suffix from 2 upward.</summary>
    private static string FreeId(string id, IReadOnlyCollection<Definition> taken)
    {
        var candidate = id;
        int suffix = 2;
        // Scans every definition for each candidate. Suffixes keep growing until one is unused, so
        // the loop always ends on a free id.
        while (taken.Any(d => d.Id == candidate))
        {
            candidate = id + suffix.ToString();
            suffix++;
        }
        return candidate;
    }
}
