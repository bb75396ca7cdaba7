/*
 * The metadata sidecar of one track (<base name>.metadata.json): looked-up fields with their
 * sources, the user's own work (tags with their definition ids, notes, profiles, flags, export
 * marks), the state of the audio file (FileState: "phantom" after a manual removal, "restoring"
 * while a new copy is sought), the older-export-copy flag, and the review decision mirrored from
 * the database (ReviewState, ReviewStateAt, ReviewStatePath). WriteReviewMirror changes only those
 * three fields of the file; a sidecar it had to create holds nothing else (CarriesOnlyReviewState).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using EvdaVo.HydraTION.Metadata;

namespace EvdaVo.HydraTION.Models;

public sealed record TrackMetadata(
    string Artist,
    string Title,
    string? SpotifyTrackId,
    string? Isrc,
    DateTimeOffset FetchedAtUtc,
    IReadOnlyList<string>? Genres,
    IReadOnlyList<string>? Styles,
    double? Bpm,
    string? Key,
    string? KeyCamelot,
    string? Label,
    string? CatalogNumber,
    int? Year,
    string? Album,
    string? Country,
    IReadOnlyDictionary<string, string> Sources,
    IReadOnlyDictionary<string, ProviderResult> Providers,
    IReadOnlyList<string>? Tags = null,
    string? Notes = null,
    IReadOnlyList<string>? Kreacje = null,
    IReadOnlyList<DjingStyleProfile>? DjingStyleProfiles = null,
    bool Favorited = false,
    bool MarkedForExport = false,
    DateTimeOffset? ExportedAtUtc = null,
    string? ExportedPath = null,
    int? AttemptsWithoutMatch = null,
    int? AttemptsTotal = null,
    string? PhantomStatus = null,
    IReadOnlyList<string>? TagIds = null,
    string? FileState = null,
    bool? ExportCopyOlder = null,
    string? ReviewState = null,
    DateTimeOffset? ReviewStateAt = null,
    string? ReviewStatePath = null)
{
    public const string FileSuffix = ".metadata.json";
    public const string ManualSource = "manual";

    /// <summary>
    /// Web defaults give camelCase names, which match the field names used in Sources and the
    /// legacy properties. Nulls are left out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string SidecarPath(string directory, string trackBaseName)
    {
        return Path.Combine(directory, trackBaseName + FileSuffix);
    }

    public static Func<string, string?>? ResolveLegacyDjingStyleName { get; set; }

    public static Func<string, string?>? ResolveLegacySetTimeName { get; set; }

    /// <summary>
    /// The current definitions, when the host provides them: tags written by an edit or a patch are
    /// bound to their definition ids through it. Without it, ids already stored are kept.
    /// </summary>
    public static Func<DefinitionIndex?>? Definitions { get; set; }

    /// <summary>The audio file was removed on purpose, or is being sought again after that.</summary>
    [JsonIgnore]
    public bool IsFileGone => FileState is not null;

    /// <summary>
    /// True for a sidecar that holds a review decision and nothing else, as WriteReviewMirror
    /// creates it when the track had no sidecar.
    /// </summary>
    [JsonIgnore]
    public bool CarriesOnlyReviewState =>
        ReviewState is not null
        && (this with { ReviewState = null, ReviewStateAt = null, ReviewStatePath = null })
            .SameValuesAs(Empty(Artist, Title, SpotifyTrackId));

    /// <summary>The stored record, or an empty one for the track when the file is absent or unreadable.</summary>
    public static TrackMetadata ReadOrEmpty(string path, string artist, string title, string? spotifyTrackId = null)
        => Read(path) ?? Empty(artist, title, spotifyTrackId);

    /// <summary>
    /// Equal in every stored value except the fetch time; lists compare by their elements.
    /// </summary>
    public bool SameValuesAs(TrackMetadata other)
        => JsonSerializer.Serialize(this with { FetchedAtUtc = default }, JsonOptions)
           == JsonSerializer.Serialize(other with { FetchedAtUtc = default }, JsonOptions);

    /// <summary>A copy whose blank artist or title is filled from the given identity.</summary>
    public TrackMetadata WithIdentityFallback(string artist, string title)
        => this with
        {
            Artist = string.IsNullOrWhiteSpace(Artist) ? artist : Artist,
            Title = string.IsNullOrWhiteSpace(Title) ? title : Title
        };

    /// <summary>
    /// Writes the review state, its time and the file it names into the sidecar, changing no other
    /// field (fields unknown to this record included). An absent sidecar is created holding only
    /// the track's identity and these three. Returns false, leaving the file as it is, when the
    /// sidecar exists but is not a JSON object; I/O errors are thrown.
    /// </summary>
    public static bool WriteReviewMirror(string path, string artist, string title,
        string state, DateTimeOffset at, string? relativePath)
    {
        if (!File.Exists(path))
        {
            (Empty(artist, title) with { ReviewState = state, ReviewStateAt = at, ReviewStatePath = relativePath }).Write(path);
            return true;
        }
        JsonObject? root;
        try
        {
            root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
        }
        catch (JsonException)
        {
            return false;
        }
        if (root is null)
        {
            return false;
        }
        root["reviewState"] = state;
        root["reviewStateAt"] = at;
        // A null path is left out, as the record writer leaves out nulls.
        if (relativePath is null)
        {
            root.Remove("reviewStatePath");
        }
        else
        {
            root["reviewStatePath"] = relativePath;
        }
        File.WriteAllText(path, root.ToJsonString(JsonOptions));
        return true;
    }

    /// <summary>
    /// Returns null when the file is absent or its JSON is malformed. Other I/O errors still throw.
    /// </summary>
    public static TrackMetadata? Read(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            var json = File.ReadAllText(path);
            var metadata = JsonSerializer.Deserialize<TrackMetadata>(json, JsonOptions);
            return metadata is null ? null : MigrateLegacyDjingStyle(metadata, json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Like Read, but returns the record exactly as the file holds it: profiles are not filled in
    /// from the legacy flat djing-style fields.
    /// </summary>
    public static TrackMetadata? ReadAsStored(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<TrackMetadata>(File.ReadAllText(path), JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A copy whose djing-style profiles are bound through the index, so each carries the current
    /// names and ids of its style and set time.
    /// </summary>
    public TrackMetadata WithBoundProfiles(DefinitionIndex index)
        => DjingStyleProfiles is null ? this : this with { DjingStyleProfiles = DjingStyleProfiles.Select(index.Bind).ToList() };

    private static TrackMetadata MigrateLegacyDjingStyle(TrackMetadata m, string rawJson)
    {
        if (m.DjingStyleProfiles is { Count: > 0 })
        {
            return m;
        }
        // The flat legacy properties are not members of the record, so they are read again from
        // the raw text rather than from the deserialized object.
        using var doc = JsonDocument.Parse(rawJson);
        if (!doc.RootElement.TryGetProperty("djingStyle", out var styleEl) || styleEl.ValueKind != JsonValueKind.String)
        {
            return m;
        }
        var legacyStyle = styleEl.GetString();
        if (string.IsNullOrWhiteSpace(legacyStyle))
        {
            return m;
        }
        var legacySetTime = doc.RootElement.TryGetProperty("setTime", out var setTimeEl) && setTimeEl.ValueKind == JsonValueKind.String
            ? setTimeEl.GetString()
            : null;
        // Without a resolver, or when it returns null, the stored legacy name is kept as it is.
        var style = ResolveLegacyDjingStyleName?.Invoke(legacyStyle) ?? legacyStyle;
        var setTime = legacySetTime is null ? null : ResolveLegacySetTimeName?.Invoke(legacySetTime) ?? legacySetTime;
        // A migrated profile is never marked default. A legacy number that is not an Int32 makes
        // GetInt32 throw, and only JsonException is caught by Read.
        var profile = new DjingStyleProfile(style, ReadInt("strength"), ReadInt("energy"), ReadInt("rate"), setTime, false);
        return m with { DjingStyleProfiles = [profile] };

        int? ReadInt(string prop)
        {
            if (!doc.RootElement.TryGetProperty(prop, out var el) || el.ValueKind != JsonValueKind.Number)
            {
                return null;
            }
            // Nothing is clamped here, so legacy values can sit outside the 1–3 and 1–5 ranges
            // until the profiles next pass through CleanProfiles.
            return el.GetInt32();
        }
    }

    public void Write(string path)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
    }

    [JsonIgnore]
    public int? DifficultyPercent
    {
        get
        {
            // No attempts means unknown rather than 0%. For example, 3 misses out of 8 attempts
            // gives 38, because 37.5 rounds to the even number.
            if (AttemptsTotal is null or 0)
            {
                return null;
            }
            return (int)Math.Round(100d * AttemptsWithoutMatch.GetValueOrDefault() / AttemptsTotal.Value);
        }
    }

    /// <summary>
    /// This is a read-modify-write of the file with no locking, so concurrent callers can lose
    /// increments. A file that is missing or unreadable restarts from an empty record.
    /// </summary>
    public static void RecordAttempt(string directory, string trackBaseName, string artist, string title, string? spotifyTrackId, bool hadNoMatch)
    {
        var path = SidecarPath(directory, trackBaseName);
        // When the file cannot be read, the counts start fresh and the previous contents are
        // overwritten.
        var metadata = Read(path) ?? Empty(artist, title, spotifyTrackId);
        metadata = metadata with
        {
            AttemptsTotal = metadata.AttemptsTotal.GetValueOrDefault() + 1,
            AttemptsWithoutMatch = hadNoMatch ? metadata.AttemptsWithoutMatch.GetValueOrDefault() + 1 : metadata.AttemptsWithoutMatch
        };
        metadata.Write(path);
    }

    /// <summary>
    /// Refreshing from lookups must not lose the user's work. Everything the user owns (tags,
    /// notes, profiles, flags, export marks and attempt counts) is always taken from the previous
    /// file, and each looked-up field the previous Sources marked "manual" keeps its previous value
    /// and stays marked.
    /// </summary>
    public TrackMetadata KeepManualFrom(TrackMetadata? previous)
    {
        if (previous is null)
        {
            return this;
        }
        var merged = this with
        {
            Tags = previous.Tags,
            Notes = previous.Notes,
            Kreacje = previous.Kreacje,
            DjingStyleProfiles = previous.DjingStyleProfiles,
            Favorited = previous.Favorited,
            MarkedForExport = previous.MarkedForExport,
            ExportedAtUtc = previous.ExportedAtUtc,
            ExportedPath = previous.ExportedPath,
            AttemptsWithoutMatch = previous.AttemptsWithoutMatch,
            AttemptsTotal = previous.AttemptsTotal,
            PhantomStatus = previous.PhantomStatus,
            TagIds = previous.TagIds,
            FileState = previous.FileState,
            ExportCopyOlder = previous.ExportCopyOlder,
            ReviewState = previous.ReviewState,
            ReviewStateAt = previous.ReviewStateAt,
            ReviewStatePath = previous.ReviewStatePath
        };
        var manualFields = previous.Sources
            .Where(kv => kv.Value == ManualSource)
            .Select(kv => kv.Key)
            .ToHashSet();
        // With no manual fields the new Sources are used as they are, so the looked-up source
        // names replace the old ones.
        if (manualFields.Count == 0)
        {
            return merged;
        }
        var sources = new Dictionary<string, string>(Sources);
        foreach (var field in manualFields)
        {
            sources[field] = ManualSource;
        }
        return merged with
        {
            Genres = manualFields.Contains("genres") ? previous.Genres : Genres,
            Styles = manualFields.Contains("styles") ? previous.Styles : Styles,
            Bpm = manualFields.Contains("bpm") ? previous.Bpm : Bpm,
            Key = manualFields.Contains("key") ? previous.Key : Key,
            KeyCamelot = manualFields.Contains("key") ? previous.KeyCamelot : KeyCamelot,
            Label = manualFields.Contains("label") ? previous.Label : Label,
            CatalogNumber = manualFields.Contains("catalogNumber") ? previous.CatalogNumber : CatalogNumber,
            Year = manualFields.Contains("year") ? previous.Year : Year,
            Album = manualFields.Contains("album") ? previous.Album : Album,
            Country = manualFields.Contains("country") ? previous.Country : Country,
            Sources = sources
        };
    }

    /// <summary>
    /// The edit is a full replacement. Every field is taken from it, so a null or blank entry
    /// clears the value. Only Favorited treats null as "leave unchanged". A profile level outside
    /// its scale is not written: the field keeps its previous value and a warning names it.
    /// </summary>
    public TrackMetadata WithEdits(MetadataEdit edit, out IReadOnlyList<ScaleWarning> warnings)
    {
        var scale = new List<ScaleWarning>();
        warnings = scale;
        var (tags, tagIds) = BoundTags(Clean(edit.Tags));
        var sources = new Dictionary<string, string>(Sources);
        // Changes are compared against the raw edit values, before trimming. A value that differs
        // only by surrounding spaces therefore still counts as a manual change.
        MarkIfChanged("genres", Genres, edit.Genres);
        MarkIfChanged("styles", Styles, edit.Styles);
        MarkIfChanged("bpm", Bpm, edit.Bpm);
        MarkIfChanged("key", Key, edit.Key);
        MarkIfChanged("label", Label, edit.Label);
        MarkIfChanged("catalogNumber", CatalogNumber, edit.CatalogNumber);
        MarkIfChanged("year", Year, edit.Year);
        MarkIfChanged("album", Album, edit.Album);
        MarkIfChanged("country", Country, edit.Country);
        return this with
        {
            Genres = Clean(edit.Genres),
            Styles = Clean(edit.Styles),
            Bpm = edit.Bpm,
            Key = Blank(edit.Key),
            KeyCamelot = MusicalKey.ToCamelot(Blank(edit.Key)),
            Label = Blank(edit.Label),
            CatalogNumber = Blank(edit.CatalogNumber),
            Year = edit.Year,
            Album = Blank(edit.Album),
            Country = Blank(edit.Country),
            Sources = sources,
            Tags = tags,
            TagIds = tagIds,
            Notes = Blank(edit.Notes),
            Kreacje = Clean(edit.Kreacje),
            DjingStyleProfiles = CleanProfiles(edit.DjingStyleProfiles, DjingStyleProfiles, scale),
            Favorited = edit.Favorited ?? Favorited
        };

        // A field is marked manual only when its value differs. Saving an unchanged form never
        // takes a field away from future refreshes.
        void MarkIfChanged<T>(string field, T oldValue, T newValue)
        {
            if (!EqualsValue(oldValue, newValue))
            {
                sources[field] = ManualSource;
            }
        }
    }

    /// <summary>
    /// The patch is partial. A null or empty entry leaves a field alone, and a Clear flag wins over
    /// a value given in the same patch. Clearing a looked-up field still marks it manual, so a
    /// refresh will not fill it in again.
    /// </summary>
    public TrackMetadata ApplyPatch(MetadataPatch patch, out IReadOnlyList<ScaleWarning> warnings)
    {
        var scale = new List<ScaleWarning>();
        warnings = scale;
        var sources = new Dictionary<string, string>(Sources);
        var result = this;

        if (patch.Favorited is bool favorited)
        {
            result = result with { Favorited = favorited };
        }
        if (patch.MarkedForExport is bool markedForExport)
        {
            result = result with { MarkedForExport = markedForExport };
        }

        // Tags are added before removals run, so a tag that is both added and removed ends up
        // absent. Matching ignores case, but the first spelling stored is kept. For example, with
        // "House" already present, adding "house" does nothing.
        if (patch.AddTags is { Count: > 0 } || patch.RemoveTags is { Count: > 0 })
        {
            var tags = (result.Tags ?? Array.Empty<string>()).ToList();
            foreach (var tag in patch.AddTags ?? Array.Empty<string>())
            {
                if (!tags.Contains(tag.Trim(), StringComparer.OrdinalIgnoreCase) && tag.Trim().Length > 0)
                {
                    tags.Add(tag.Trim());
                }
            }
            tags.RemoveAll(t => (patch.RemoveTags ?? Array.Empty<string>()).Contains(t, StringComparer.OrdinalIgnoreCase));
            // An empty list is stored as null so it drops out of the JSON because of
            // WhenWritingNull.
            var (boundTags, tagIds) = BoundTags(tags.Count > 0 ? tags : null);
            result = result with { Tags = boundTags, TagIds = tagIds };
        }

        // Unlike tags, kreacje ids are compared exactly, with no trimming and no case folding.
        if (patch.AddKreacje is { Count: > 0 } || patch.RemoveKreacje is { Count: > 0 })
        {
            var kreacje = (result.Kreacje ?? Array.Empty<string>()).ToList();
            foreach (var id in patch.AddKreacje ?? Array.Empty<string>())
            {
                if (!kreacje.Contains(id))
                {
                    kreacje.Add(id);
                }
            }
            kreacje.RemoveAll(id => (patch.RemoveKreacje ?? Array.Empty<string>()).Contains(id));
            result = result with { Kreacje = kreacje.Count > 0 ? kreacje : null };
        }

        if (patch.ClearDjingStyleProfiles)
        {
            result = result with { DjingStyleProfiles = null };
        }
        else if (patch.DjingStyleProfiles is not null)
        {
            result = result with { DjingStyleProfiles = CleanProfiles(patch.DjingStyleProfiles, DjingStyleProfiles, scale) };
        }

        if (patch.ClearNotes)
        {
            result = result with { Notes = null };
        }
        else if (patch.Notes is not null)
        {
            result = result with { Notes = Blank(patch.Notes) };
        }

        if (patch.ClearGenres)
        {
            result = result with { Genres = null };
            MarkManual("genres");
        }
        else if (patch.Genres is { Count: > 0 })
        {
            result = result with { Genres = Clean(patch.Genres) };
            MarkManual("genres");
        }

        if (patch.ClearStyles)
        {
            result = result with { Styles = null };
            MarkManual("styles");
        }
        else if (patch.Styles is { Count: > 0 })
        {
            result = result with { Styles = Clean(patch.Styles) };
            MarkManual("styles");
        }

        if (patch.ClearLabel)
        {
            result = result with { Label = null };
            MarkManual("label");
        }
        else if (!string.IsNullOrEmpty(patch.Label))
        {
            result = result with { Label = patch.Label.Trim() };
            MarkManual("label");
        }

        if (patch.ClearCatalogNumber)
        {
            result = result with { CatalogNumber = null };
            MarkManual("catalogNumber");
        }
        else if (!string.IsNullOrEmpty(patch.CatalogNumber))
        {
            result = result with { CatalogNumber = patch.CatalogNumber.Trim() };
            MarkManual("catalogNumber");
        }

        if (patch.ClearYear)
        {
            result = result with { Year = null };
            MarkManual("year");
        }
        else if (patch.Year is int year)
        {
            result = result with { Year = year };
            MarkManual("year");
        }

        if (patch.ClearAlbum)
        {
            result = result with { Album = null };
            MarkManual("album");
        }
        else if (!string.IsNullOrEmpty(patch.Album))
        {
            result = result with { Album = patch.Album.Trim() };
            MarkManual("album");
        }

        if (patch.ClearCountry)
        {
            result = result with { Country = null };
            MarkManual("country");
        }
        else if (!string.IsNullOrEmpty(patch.Country))
        {
            result = result with { Country = patch.Country.Trim() };
            MarkManual("country");
        }

        return result with { Sources = sources };

        void MarkManual(string field)
        {
            sources[field] = ManualSource;
        }
    }

    public static TrackMetadata WithSessionDefaults(string artist, string title, string? spotifyTrackId, IReadOnlyList<string>? defaultKreacje)
    {
        var kreacje = (defaultKreacje ?? Array.Empty<string>())
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Distinct()
            .ToList();
        return Empty(artist, title, spotifyTrackId) with { Kreacje = kreacje.Count > 0 ? kreacje : null };
    }

    public static TrackMetadata Empty(string artist, string title, string? spotifyTrackId = null)
    {
        return new TrackMetadata(
            artist,
            title,
            spotifyTrackId,
            null,
            DateTimeOffset.UtcNow,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            new Dictionary<string, string>(),
            new Dictionary<string, ProviderResult>());
    }

    private static int? ClampRate(int? rate)
    {
        return rate.HasValue ? Math.Clamp(rate.Value, 1, 5) : null;
    }

    private static int? Clamp3(int? v)
    {
        return v.HasValue ? Math.Clamp(v.Value, 1, 3) : null;
    }

    /// <summary>
    /// A level outside its scale (strength and energy 1–3, rate 1–5) keeps the value the same
    /// profile had before (matched by IdentityKey; none for a new profile) and adds a warning.
    /// </summary>
    private static IReadOnlyList<DjingStyleProfile>? CleanProfiles(IReadOnlyList<DjingStyleProfile>? profiles,
        IReadOnlyList<DjingStyleProfile>? previous, List<ScaleWarning> warnings)
    {
        var cleaned = profiles?
            .Where(p => !string.IsNullOrWhiteSpace(p.Style))
            .Select(p =>
            {
                var style = p.Style.Trim();
                var before = previous?.FirstOrDefault(o => o.IdentityKey() == (p with { Style = style }).IdentityKey());
                return p with
                {
                    Style = style,
                    Strength = InScale(style, ScaleWarning.Strength, p.Strength, 3, before?.Strength, warnings),
                    Energy = InScale(style, ScaleWarning.Energy, p.Energy, 3, before?.Energy, warnings),
                    Rate = InScale(style, ScaleWarning.Rate, p.Rate, 5, before?.Rate, warnings),
                    SetTime = Blank(p.SetTime)
                };
            })
            .ToList();
        if (cleaned is { Count: > 0 })
        {
            // Only the first profile flagged IsDefault keeps the flag, so at most one default
            // survives. If none is flagged, none becomes default.
            var defaultIndex = cleaned.FindIndex(p => p.IsDefault);
            for (var i = 0; i < cleaned.Count; i++)
            {
                if (i != defaultIndex && cleaned[i].IsDefault)
                {
                    cleaned[i] = cleaned[i] with { IsDefault = false };
                }
            }
        }
        return cleaned is { Count: > 0 } ? cleaned : null;
    }

    /// <summary>
    /// Lists compare by their elements in order. A null list and an empty list count as equal, so
    /// clearing an already empty list does not mark the field manual.
    /// </summary>
    private static bool EqualsValue<T>(T a, T b)
    {
        if (a is IEnumerable<string> listA && b is IEnumerable<string> listB)
        {
            return listA.SequenceEqual(listB);
        }
        if (a is IEnumerable<string> || b is IEnumerable<string>)
        {
            var aEmpty = a is IEnumerable<string> enumerableA ? !enumerableA.Any() : a is null;
            if (!aEmpty)
            {
                return false;
            }
            return b is IEnumerable<string> enumerableB ? !enumerableB.Any() : b is null;
        }
        return object.Equals(a, b);
    }

    /// <summary>
    /// Entries are trimmed and blank ones dropped. Duplicates are kept, and an all-blank or empty
    /// list becomes null.
    /// </summary>
    private static IReadOnlyList<string>? Clean(IReadOnlyList<string>? list)
    {
        var cleaned = list?
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();
        return cleaned is { Count: > 0 } ? cleaned : null;
    }

    private static string? Blank(string? s)
    {
        return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }

    private static int? InScale(string style, string field, int? value, int max, int? before, List<ScaleWarning> warnings)
    {
        if (value is null || value is >= 1 and int n && n <= max)
        {
            return value;
        }
        warnings.Add(new ScaleWarning(style, field, value.Value, max));
        return before;
    }

    /// <summary>
    /// The tags with their definition ids, aligned by position. A tag kept from the stored list
    /// keeps its stored id; with the definitions available, every tag is then bound to its current
    /// name and id (an unknown tag gets ""). No id at all gives null.
    /// </summary>
    private (IReadOnlyList<string>? Tags, IReadOnlyList<string>? TagIds) BoundTags(IReadOnlyList<string>? tags)
    {
        if (tags is null)
        {
            return (null, null);
        }
        var stored = Tags is not null && TagIds?.Count == Tags.Count ? TagIds : null;
        var ids = tags.Select(t =>
        {
            var at = Tags?.ToList().FindIndex(o => string.Equals(o, t, StringComparison.OrdinalIgnoreCase)) ?? -1;
            return stored is not null && at >= 0 ? stored[at] : "";
        }).ToList();
        if (Definitions?.Invoke() is { } index)
        {
            return index.BindTags(tags, ids);
        }
        return (tags, ids.Any(id => id.Length > 0) ? ids : null);
    }
}
