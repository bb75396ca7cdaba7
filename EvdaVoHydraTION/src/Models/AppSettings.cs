/*
 * Reads and writes the settings record as indented JSON under the repository's .music folder. Load
 * fills sections missing from older files with defaults, drops unknown fields and providers, and
 * cleans tags, pins and intervals. If the JSON cannot be parsed, Load falls back to defaults and
 * first saves a byte copy of the file. Save refuses to overwrite an unparseable file unless that
 * copy exists. Each write goes to a unique temp file that is flushed and then moved into place,
 * and an hour-old temp is swept afterwards. Pin changes and SaveKeepingStoredPins reload the file
 * first, so a save keeps pins changed elsewhere.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvdaVo.HydraTION.Models;

/// <summary>
/// Application settings, stored in <c>.music/settings.json</c>.
/// </summary>
/// <param name="FieldPriorities">
/// Per metadata field, the providers that feed it, in priority order head-first.
/// </param>
/// <param name="SetTimes">
/// Set times for tracks. Null here only when read from a settings.json that
/// predates the field; <see cref="Load"/> then reads it as an empty list.
/// </param>
/// <param name="Export">
/// How a scan tree is exported. A missing section falls back to
/// <see cref="ExportSettings.Default"/>.
/// </param>
public sealed record AppSettings(
    Dictionary<string, List<string>> FieldPriorities,
    List<string> Tags,
    List<Definition> Kreacje,
    List<Definition> DjingStyles,
    List<Definition>? SetTimes = null,
    ExportSettings? Export = null,
    CosineSettings? Cosine = null,
    AnalyzerSettings? Analyzer = null,
    int? AutoCheckIntervalHours = null,
    // Ids of the Kreacje the user pinned, at most <see cref="MaxPinnedKreacje"/>.
    // Null only when read from a settings.json that predates the feature.
    List<string>? KreacjePinned = null,
    // UI language; null when unset.
    string? Language = null,
    // Tag definitions: a name plus its previous names. Null only when the
    // settings.json predates them; <see cref="Load"/> then builds them from
    // <see cref="Tags"/>, which stays in the record as the flat list of their names.
    List<Definition>? TagDefinitions = null)
{
    /// <summary>
    /// Load uses this list to filter the stored provider lists, so a provider missing here is
    /// removed on every read.
    /// </summary>
    public static readonly string[] AllProviders =
        ["beatport", "discogs", "musicbrainz", "spotify", "local"];

    /// <summary>
    /// Holds the same nine keys as DefaultPriorities.
    /// </summary>
    public static readonly string[] Fields =
        ["genres", "styles", "bpm", "key", "label", "catalogNumber", "year", "album", "country"];

    public const string FileName = "settings.json";

    /// <summary>Pin slots for Kreacje.</summary>
    public const int MaxPinnedKreacje = 15;

    /// <summary>Ceiling for the automatic check interval, in hours.</summary>
    public const int MaxAutoCheckIntervalHours = 1000;

    /// <summary>
    /// Suffix of the salvage copy a corrupt <c>settings.json</c> is copied to
    /// before anything overwrites it.
    /// </summary>
    public const string CorruptSuffix = ".uszkodzony-";

    /// <summary>
    /// Suffix of the staged write. A GUID after it keeps concurrent writers' temp
    /// files apart and lets the cleanup sweep recognize them.
    /// </summary>
    public const string TempSuffix = ".tmp-";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; Load, Save and the
    /// checks all share this instance so reads and writes agree.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Builds a new dictionary on each call, because Load overwrites entries in the one it gets.
    /// The first provider is tried first, and "local" leads only for bpm.
    /// </summary>
    public static Dictionary<string, List<string>> DefaultPriorities() =>
        new()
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
    /// Null means no automatic check and is valid. For example, 0 and 1001 are rejected, while 1
    /// and 1000 pass.
    /// </summary>
    public static bool IsValidAutoCheckInterval(int? hours) =>
        hours is null or (> 0 and <= MaxAutoCheckIntervalHours);

    /// <summary>
    /// Clamps a stored interval onto the ceiling. Anything but a positive count
    /// falls back to none.
    /// </summary>
    public static int? ClampAutoCheckInterval(int? hours) =>
        hours is null or <= 0
            ? null
            : Math.Min(hours.Value, MaxAutoCheckIntervalHours);

    /// <summary>
    /// In-memory defaults, used when settings.json is missing or unreadable. Not
    /// written to disk here.
    /// </summary>
    public static AppSettings Default() => new(
        DefaultPriorities(), [], [], [], DefaultSetTimes(),
        ExportSettings.Default(), new CosineSettings(null),
        new AnalyzerSettings("auto", null, null),
        null, null, null, []);

    /// <summary>
    /// The ids are fixed strings with a "settime-" prefix, and each entry takes its colour from a
    /// RekordboxPalette entry, in order from Peak Time to Release Time.
    /// </summary>
    public static List<Definition> DefaultSetTimes() =>
    [
        new("settime-peak-time", "Peak Time", "", EvdaVo.HydraTION.Export.RekordboxPalette.Red.Hex, null),
        new("settime-pump-up", "Pump Up", "", EvdaVo.HydraTION.Export.RekordboxPalette.Orange.Hex, null),
        new("settime-build-up", "Build Up", "", EvdaVo.HydraTION.Export.RekordboxPalette.Yellow.Hex, null),
        new("settime-warm-up", "Warm Up", "", EvdaVo.HydraTION.Export.RekordboxPalette.Green.Hex, null),
        new("settime-chill-down", "Chill Down", "", EvdaVo.HydraTION.Export.RekordboxPalette.Aqua.Hex, null),
        new("settime-hold-down", "Hold Down", "", EvdaVo.HydraTION.Export.RekordboxPalette.Blue.Hex, null),
        new("settime-freeze-down", "Freeze Down", "", EvdaVo.HydraTION.Export.RekordboxPalette.Purple.Hex, null),
        new("settime-release-time", "Release Time", "", EvdaVo.HydraTION.Export.RekordboxPalette.Pink.Hex, null),
    ];

    /// <summary>
    /// For example, a repoRoot of "/lib" gives "/lib/.music/settings.json".
    /// </summary>
    public static string PathFor(string repoRoot) =>
        Path.Combine(repoRoot, ".music", FileName);

    /// <summary>
    /// Whether the stored tag definitions differ from what <see cref="Load"/>
    /// reconciles them into, so the file still needs a write. Each definition is
    /// compared whole - id, name and previous names - and the flat tag list must
    /// match the reconciled names.
    /// </summary>
    public static bool TagDefinitionsPending(string path)
    {
        try
        {
            // A missing file, or a file that holds the JSON literal null, has nothing pending.
            if (!File.Exists(path) ||
                JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions) is not { } stored)
                return false;

            // This uses the same reconciliation that Load applies, so a true result means a Load
            // followed by a Save would change the file.
            var reconciled = Definition.ReconcileTagDefinitions(stored.TagDefinitions, stored.Tags);

            // The check is true in three cases: an old file with no definitions from which
            // reconciliation builds some, stored definitions that differ from the reconciled ones
            // entry by entry (a null entry becomes "" and never matches), or a flat Tags list that
            // no longer equals the reconciled names in order.
            return (stored.TagDefinitions == null && reconciled.Count > 0)
                || !(stored.TagDefinitions ?? []).Select(d => d == null ? "" : KeySignature(d)).SequenceEqual(reconciled.Select(KeySignature))
                || !(stored.Tags ?? []).SequenceEqual(reconciled.Select(d => d.Name));
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // A corrupt file is salvaged at the next read or write instead.
            return false;
        }
    }

    /// <summary>
    /// Joins the id, the name and the previous names with two different control characters, so
    /// definitions are compared as single strings, including the order of their previous names.
    /// </summary>
    internal static string KeySignature(Definition d) =>
        d.Id + "\u001F" + d.Name + "\u001F" + string.Join("\u001E", d.PreviousNames ?? []);

    public static AppSettings Load(string repoRoot)
    {
        var path = PathFor(repoRoot);

        // A first run has no file, so it gets the in-memory defaults and nothing is written.
        if (!File.Exists(path))
            return Default();

        try
        {
            // A file holding the JSON literal null deserializes to null and is replaced by the
            // defaults.
            var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions) ?? Default();

            // Merge over defaults so fields added by newer releases exist in an
            // older settings.json instead of surfacing as null. Keys not in the
            // defaults are dropped, as are providers not in AllProviders.
            var priorities = DefaultPriorities();

            // Example: a stored "bpm": ["local","itunes","local"] becomes ["local"], and a stored
            // "mood" key is ignored. A stored empty list replaces the default with an empty one,
            // while a field absent from the file keeps its default.
            foreach (var (field, priority) in loaded.FieldPriorities ?? [])
                if (priorities.ContainsKey(field))
                    priorities[field] = [.. priority.Where(p => AllProviders.Contains(p)).Distinct()];

            // Older files carried only the flat Tags list; absent TagDefinitions,
            // the definitions are built from it.
            var tagDefinitions = Definition.ReconcileTagDefinitions(loaded.TagDefinitions, loaded.Tags);

            // Language is not listed here, so it passes through as stored, and null stays null.
            var settings = loaded with
            {
                FieldPriorities = priorities,
                TagDefinitions = tagDefinitions,
                Tags = [.. tagDefinitions.Select(d => d.Name)],
                Kreacje = loaded.Kreacje ?? [],
                DjingStyles = loaded.DjingStyles ?? [],
                SetTimes = loaded.SetTimes ?? [],
                Export = loaded.Export is { } stored
                    ? stored.NormalizedChoice() with
                    {
                        Fields = stored.Fields ?? [.. ExportSettings.AllFields],
                        CommentParts = stored.CommentParts ?? [.. ExportSettings.AllCommentParts],
                    }
                    : ExportSettings.Default(),
                // Older settings.json: the section is absent, and an empty one
                // takes its place.
                Cosine = loaded.Cosine ?? new CosineSettings(null),
                // A missing section falls back to the defaults; either way the
                // values are normalized.
                Analyzer = (loaded.Analyzer ?? AnalyzerSettings.Default()).Normalized(),

                // Out-of-range intervals are clamped on read.
                AutoCheckIntervalHours = ClampAutoCheckInterval(loaded.AutoCheckIntervalHours),

                // A hand-edited file with unknown ids or more pins than the
                // ceiling is cleaned on read, and the cleanup reaches disk on
                // the next save.
                KreacjePinned = ReconcilePinned(loaded.KreacjePinned, loaded.Kreacje ?? []),
            };

            // Only JsonException is caught here. Read errors such as IOException reach the caller.
            return settings;
        }
        catch (JsonException)
        {
            // The on-disk settings.json is corrupt: preserve it byte-for-byte before
            // anything overwrites it.
            TryPreserveCorrupt(path, out _);

            // Defaults are returned whether or not the salvage copy was made. Save later refuses
            // to overwrite the file if no copy exists.
            return Default();
        }
    }

    /// <summary>
    /// Where the corrupt content preserved from <c>content</c> lands: next to the
    /// file, its name ending in a SHA-256 prefix of the content - so a repeat of
    /// the same corruption finds the copy already salvaged instead of stamping a
    /// duplicate.
    /// </summary>
    public static string CorruptCopyPath(string path, byte[] content) =>
        path + CorruptSuffix +
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(content))[..8].ToLowerInvariant();

    /// <summary>
    /// Persists the exact bytes of <paramref name="path"/>, however corrupt, beside
    /// the original before anything overwrites settings.json. A copy that already
    /// holds the same content counts as success. The copy stages at a unique temp
    /// path and is moved into place, so two concurrent salvages never trip the
    /// exclusive create, and the cleanup only ever deletes a file it created itself.
    /// </summary>
    private static bool TryPreserveCorrupt(string path, out string copyPath)
    {
        // The out value stays null when the file cannot be read, because no content hash exists to
        // name the copy after.
        copyPath = null;
        byte[] bytes;

        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }

        // The name depends only on the content, so the same corrupt bytes always lead to the same
        // copy path.
        copyPath = CorruptCopyPath(path, bytes);

        // A copy from an earlier salvage with identical bytes ends the work here, and nothing is
        // written.
        if (CopyIsComplete(copyPath, bytes))
            return true;

        // The "N" format gives 32 hex digits without hyphens, and the prefix matches the pattern
        // RemoveOrphanTemps sweeps.
        var tempPath = $"{path}{TempSuffix}{Guid.NewGuid():N}";

        try
        {
            // CreateNew fails if the path already exists, so this writer never shares a staged
            // file with another one.
            using (var fs = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                fs.Write(bytes);
                // The bytes are forced to storage before the move, so the copy that becomes
                // visible is complete.
                fs.Flush(flushToDisk: true);
            }

            // Overwrite replaces a copy at the same name that holds other or partial bytes.
            File.Move(tempPath, copyPath, overwrite: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        finally
        {
            // After a successful move the temp name no longer exists. The file is deleted only
            // when the write or the move failed.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // The result comes from checking the disk again, so a concurrent salvage that placed
        // identical bytes still counts as success even if this move failed.
        return CopyIsComplete(copyPath, bytes);
    }

    /// <summary>
    /// Whether the copy holds exactly <paramref name="content"/>. A length mismatch
    /// settles it without reading the file; otherwise the bytes are compared.
    /// </summary>
    private static bool CopyIsComplete(string copyPath, byte[] content)
    {
        try
        {
            // A length mismatch short-circuits before ReadAllBytes, so a truncated copy is
            // rejected without loading it.
            return File.Exists(copyPath) &&
                new FileInfo(copyPath).Length == content.Length &&
                File.ReadAllBytes(copyPath).AsSpan().SequenceEqual(content);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Whether <paramref name="path"/>'s content deserializes - the same question
    /// <see cref="Load"/> answers. A non-settings file the deserializer turns into
    /// default lists counts as readable; what must not is bytes nothing can parse.
    /// </summary>
    public static bool IsReadable(string path)
    {
        // Only JsonException counts as unreadable. Other exceptions, such as read errors, reach
        // the caller, which for Save means the write stops.
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions) != null; }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Cleans a pinned list against the kreacje it points at and the cap: unknown
    /// ids - removed entries - drop, duplicates fold into one slot, and the list is
    /// cut to <see cref="MaxPinnedKreacje"/>. Comparisons are ordinal, by id.
    /// </summary>
    public static List<string> ReconcilePinned(IEnumerable<string>? pinned, IEnumerable<Definition> kreacje)
    {
        // Ids are compared ordinally, so "Deep" and "deep" are different kreacje.
        var known = kreacje.Select(k => k.Id).ToHashSet(StringComparer.Ordinal);

        // Order follows the first occurrence. Example: pins ["a","x","a","b"] with kreacje a and b
        // give ["a","b"], and only the first 15 survive.
        return [.. (pinned ?? [])
            .Where(id => id != null && known.Contains(id))
            .Distinct(StringComparer.Ordinal)
            .Take(MaxPinnedKreacje)];
    }

    /// <summary>
    /// Outcome of <see cref="SetKreacjaPinned"/>. Saved covers "asked-for state" in
    /// both directions - a pin that is already there, and an unpin of a kreacja
    /// that holds none, both leave the list untouched and whole.
    /// </summary>
    public enum PinOutcome { Saved, UnknownKreacja, LimitReached }

    /// <summary>
    /// Pins or unpins a kreacja through a load-modify-save of the file on disk, so
    /// a pin change never writes back a stale snapshot of the other settings.
    /// </summary>
    public static (PinOutcome Outcome, List<string> Pinned) SetKreacjaPinned(string repoRoot, string id, bool pinned)
    {
        // Load has already reconciled the pins, so the stored list holds only known ids without
        // duplicates.
        var stored = Load(repoRoot);
        var pins = stored.KreacjePinned ?? [];

        // An unknown id is rejected before any other check, even when the request is to unpin.
        if (stored.Kreacje.All(k => k.Id != id))
            return (PinOutcome.UnknownKreacja, pins);

        // The list already has the requested state, so it is returned without a write.
        if (pinned == pins.Contains(id))
            return (PinOutcome.Saved, pins);

        // This runs after the check above, so pinning an id that is already pinned on a full list
        // returns Saved, not LimitReached.
        if (pinned && pins.Count >= MaxPinnedKreacje)
            return (PinOutcome.LimitReached, pins);

        // A new pin goes at the end of the list, so the order of pins is the order they were
        // added.
        var next = pinned
            ? [.. pins, id]
            : pins.Where(x => x != id).ToList();

        // Every field is passed by position, so a parameter added to the record must also be added
        // to this call or it will be reset on each pin change.
        new AppSettings(
            stored.FieldPriorities, stored.Tags, stored.Kreacje, stored.DjingStyles, stored.SetTimes,
            stored.Export, stored.Cosine, stored.Analyzer, stored.AutoCheckIntervalHours, next, stored.Language,
            stored.TagDefinitions).Save(repoRoot);

        return (PinOutcome.Saved, next);
    }

    /// <summary>
    /// This record with the definition lists taken from <paramref name="stored"/>,
    /// so definitions created elsewhere since this copy was taken are not lost on
    /// save. Field priorities and pins stay this record's own.
    /// </summary>
    public AppSettings WithDefinitionsFrom(AppSettings stored) => this with
    {
        Tags = [.. stored.Tags ?? []],
        TagDefinitions = stored.TagDefinitions,
        Kreacje = stored.Kreacje ?? [],
        DjingStyles = stored.DjingStyles ?? [],
        SetTimes = stored.SetTimes,
    };

    /// <summary>
    /// Saves this snapshot while taking the pins from disk, reconciled against this
    /// snapshot's Kreacje, so pins changed elsewhere after this snapshot was taken
    /// survive the write.
    /// </summary>
    public AppSettings SaveKeepingStoredPins(string repoRoot)
    {
        // The on-disk state is read only for its pins and its language. Every other field comes
        // from this snapshot.
        var stored = Load(repoRoot);
        // Pins from disk are filtered by this snapshot's Kreacje, so a kreacja removed in this
        // snapshot also loses its pin.
        var saved = this with
        {
            KreacjePinned = ReconcilePinned(stored.KreacjePinned, Kreacje ?? []),

            // A snapshot without a language keeps the stored one.
            Language = Language ?? stored.Language,
        };

        // Save can throw SettingsCorruptBackupException, and in that case the merged record is not
        // returned.
        saved.Save(repoRoot);

        return saved;
    }

    public void Save(string repoRoot)
    {
        var path = PathFor(repoRoot);
        // Creates the .music folder on first save. Nothing happens if it already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // A corrupt settings.json is preserved before it is overwritten; if that
        // copy cannot be made, the write is refused.
        if (File.Exists(path) && !IsReadable(path) &&
            !TryPreserveCorrupt(path, out _))
            throw new SettingsCorruptBackupException(path);

        // Write to a temp file first and move it into place, so a crash mid-write
        // can never leave this file truncated.
        var tempPath = $"{path}{TempSuffix}{Guid.NewGuid():N}";

        // There is no catch here, so serialization or move errors reach the caller after the
        // finally removes the temp file.
        try
        {
            using (var fs = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // The record is written with the same options Load reads with, so the property
                // names match on the next read.
                JsonSerializer.Serialize(fs, this, JsonOptions);
                fs.Flush(flushToDisk: true);
            }

            // The existing file is replaced only by the move, so a reader sees either the old
            // content or the new content.
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            // The temp file remains only when serialization or the move failed.
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }

        // The sweep runs only after a successful write, because an exception above skips it.
        RemoveOrphanTemps(path);
    }

    // A process killed mid-write (task end, crash, power loss) strands its own
    // temp file - a per-write name alone means nothing cleans them up. Only
    // temps safely past any live write are swept, so concurrent saves keep
    // their pending files.
    private static readonly TimeSpan OrphanTempAge = TimeSpan.FromHours(1);

    private static void RemoveOrphanTemps(string path)
    {
        // A failed sweep is ignored, so cleanup never fails a save that has already happened.
        try
        {
            // The cutoff is an hour before now. A temp last written earlier than that is taken as
            // abandoned.
            var cutoff = DateTime.UtcNow - OrphanTempAge;

            // The pattern matches both the temp files written by Save and those written by the
            // salvage copy, since both use the file name plus TempSuffix.
            foreach (var orphan in Directory.EnumerateFiles(
                Path.GetDirectoryName(path)!, Path.GetFileName(path) + ".tmp-*"))
                if (File.GetLastWriteTimeUtc(orphan) < cutoff)
                    File.Delete(orphan);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
