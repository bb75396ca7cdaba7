/*
 * Turns one track's metadata and its export request into an immutable snapshot of what an export
 * would write: the composed comment, rating, colour, playlist groups, and the comment tokens that
 * were dropped or skipped. Compute resolves names through the request, builds the comment and its
 * block, deduplicates group names, then hashes every written value with SHA-256 into Key. It
 * hashes the same values a second time, with the groups cut down to tags and styles, into
 * LegacyKey. Groups serialise to plain JSON for hashing and to a versioned stored form, and they
 * read back tolerantly, so a damaged blob becomes empty instead of failing. The token report
 * round-trips the same way through ReportJson and ParseReport.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Export;

/// <summary>
/// READ: one track's metadata plus its export request (<see cref="ExportRequest"/>) -> one immutable snapshot: the comment, the rating, the colour, the playlist groups and the two fingerprints.
/// Every consumer reads the SAME snapshot, so they cannot disagree about what a track writes.
/// This is DECLARATIVE only: it never touches a file.
/// </summary>
public sealed record ExportSnapshot
{
        /// <summary>The stored playlist grouping as canonical distinct names / levels.</summary>
        public sealed record Groups(
                        IReadOnlyList<string> Tags,
                        IReadOnlyList<string> Styles,
                        IReadOnlyList<string>? SetTimes = null,
                        IReadOnlyList<Groups.Level>? Strength = null,
                        IReadOnlyList<Groups.Level>? Energy = null,
                        bool Favorite = false,
                        IReadOnlyList<string>? Kreacje = null,
                        string EntryStyle = null)
        {
                        /// <summary>One Strength or Energy level: style and value.</summary>
                        public sealed record Level(string Style, int Value);

                        /// <summary>
                        /// Null optional lists read as empty through these accessors, so every
                        /// count check, serialisation and comparison below can ignore whether a
                        /// member was supplied.
                        /// </summary>
                        public IReadOnlyList<string> SetTimeNames => SetTimes ?? Array.Empty<string>();
                        public IReadOnlyList<Level> StrengthLevels => Strength ?? Array.Empty<Level>();

                        public IReadOnlyList<Level> EnergyLevels => Energy ?? Array.Empty<Level>();

                        public IReadOnlyList<string> KreacjaNames => Kreacje ?? Array.Empty<string>();

                        /// <summary>
                        /// Shared empty grouping: tags and styles are empty, every optional list is
                        /// null, Favorite is false and EntryStyle is null, so IsEmpty is true and
                        /// ToJson returns null.
                        /// </summary>
                        public static readonly Groups Empty = new(Array.Empty<string>(), Array.Empty<string>());

                        /// <summary>
                        /// EntryStyle does not count toward emptiness, so a grouping that carries
                        /// only an entry style is still empty here; that is why ToJson checks it
                        /// separately.
                        /// </summary>
                        public bool IsEmpty => Tags.Count == 0 && Styles.Count == 0 && SetTimeNames.Count == 0
                                        && StrengthLevels.Count == 0 && EnergyLevels.Count == 0 && !Favorite
                                        && KreacjaNames.Count == 0;

                        /// <summary>The grouping as JSON content; null when it is empty and carries no entry style.</summary>
                        public string ToJson()
                        {
                                        if (IsEmpty && EntryStyle == null) return null;
                                        // Tags and styles are always written, even as empty
                                        // arrays. The optional members below are added only when
                                        // they hold something, so an unset member and an empty one
                                        // give the same JSON.
                                        Dictionary<string, object> fields = new() { ["tags"] = Tags, ["styles"] = Styles };
                                        if (SetTimeNames.Count > 0) fields["setTimes"] = SetTimeNames;
                                        // Levels are projected to objects with lowercase style and
                                        // value members, which is the shape Parse looks for when
                                        // reading them back.
                                        if (StrengthLevels.Count > 0) fields["strength"] = StrengthLevels.Select(l => new
                                        {
                                                        style = l.Style,
                                                        value = l.Value
                                        }).ToList();
                                        if (EnergyLevels.Count > 0) fields["energy"] = EnergyLevels.Select(l => new
                                                        {
                                                        style = l.Style,
                                                        value = l.Value
                                        }).ToList();
                                        // Favorite is written only when true, and Parse reads a
                                        // missing member as false, so both directions agree.
                                        if (Favorite) fields["favorite"] = true;
                                        if (KreacjaNames.Count > 0) fields["kreacje"] = KreacjaNames;
                                        if (EntryStyle != null) fields["entry"] = EntryStyle;
                                        // This text is what Compute hashes, so any change to the
                                        // members or their shape changes every Key.
                                        return JsonSerializer.Serialize(fields);
                        }

                        /// <summary>The format number that ToStoredJson stamps into every stored blob.</summary>
                        public const int StoredFormat = 3;

                        /// <summary>Stored form of ToJson(): ALWAYS `{"v":N,...}` (empty groups included). ToJson stays pure content.</summary>
                        public string ToStoredJson()
                        {
                                        string inner = ToJson();
                                        // The doubled braces in the interpolated string are
                                        // literal, so prefix is {"v":3 with no closing brace.
                                        string prefix = $"{{\"v\":{StoredFormat}";
                                        // Splices the version in front of the content. For content
                                        // {"tags":[],"styles":["House"]}, inner[1..] drops the
                                        // opening brace and the result is
                                        // {"v":3,"tags":[],"styles":["House"]}. With no content
                                        // the result is just {"v":3}.
                                        return inner != null ? prefix + "," + inner[1..] : prefix + "}";
                        }

                        /// <summary>True when a stored blob has no "v" number member, or is empty or malformed.</summary>
                        public static bool IsLegacyStored(string json)
                        {
                                        if (string.IsNullOrEmpty(json)) return true;
                                        // A blob counts as current only when its root is an object
                                        // with a numeric v member. A string v, an array root, or
                                        // text that fails to parse all count as legacy.
                                        try { using JsonDocument doc = JsonDocument.Parse(json); return !(doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("v", out JsonElement v) && v.ValueKind == JsonValueKind.Number); }
                                        catch (JsonException) { return true; }
                        }

                        /// <summary>This grouping without entry provenance: only tags and styles are kept.</summary>
                        public Groups Legacy() => new(Tags, Styles, null, null, null, false, null, null);

                        /// <summary>Tolerant read of stored_playlist_json for the viewer: unknown members/levels ignored; "" or malformed is empty so a bad blob can never fail the inspector render.</summary>
                        public static Groups Parse(string json)
                        {
                                        // Null or empty input returns the shared Empty instance
                                        // instead of a new grouping.
                                        if (string.IsNullOrEmpty(json)) return Empty;
                                        try
                                        {
                                                        using JsonDocument doc = JsonDocument.Parse(json);
                                                        JsonElement root = doc.RootElement;

                                                        // Read keeps only the string elements of the named
                                                        // array. It returns an empty list when the member is
                                                        // absent or is not an array, so mixed or mistyped
                                                        // arrays degrade instead of throwing.
                                                        List<string> Read(string name) => root.TryGetProperty(name, out JsonElement a) && a.ValueKind == JsonValueKind.Array
                                                                                                    ? a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
                                                                                                    : new List<string>();
                                                        // Levels keeps only objects whose style is a string
                                                        // and whose value is a number that fits an int. For
                                                        // [{"style":"House","value":3},{"style":"Techno","value":2.5}]
                                                        // only the first survives, because 2.5 fails
                                                        // TryGetInt32.
                                                        List<Level> Levels(string name) => root.TryGetProperty(name, out JsonElement a) && a.ValueKind == JsonValueKind.Array
                                                                                                    ? a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object
                                                                                                                                                                && x.TryGetProperty("style", out JsonElement s) && s.ValueKind == JsonValueKind.String
                                                                                                                                                                && x.TryGetProperty("value", out JsonElement v) && v.ValueKind == JsonValueKind.Number
                                                                                                                                                                && v.TryGetInt32(out _))
                                                                                                        .Select(x => new Level(x.GetProperty("style").GetString()!, x.GetProperty("value").GetInt32())).ToList()
                                                                                                    : new List<Level>();
                                                        // The local functions run only after this check,
                                                        // because TryGetProperty throws on a non-object root
                                                        // instead of reporting absence. An array or string
                                                        // root reads as Empty.
                                                        if (root.ValueKind != JsonValueKind.Object) return Empty;
                                                        // Only a literal true sets Favorite; false, a string
                                                        // or a number all read as not favourite.
                                                        bool favorite = root.TryGetProperty("favorite", out JsonElement fav) && fav.ValueKind == JsonValueKind.True;
                                                        string entryStyle = root.TryGetProperty("entry", out JsonElement en) && en.ValueKind == JsonValueKind.String ? en.GetString() : null;
                                                        // A v member is ignored here, so the stored and
                                                        // plain forms parse to the same grouping. Absent
                                                        // optional arrays become empty lists rather than
                                                        // null, which the accessors treat the same way.
                                                        return new Groups(Read("tags"), Read("styles"), Read("setTimes"), Levels("strength"), Levels("energy"), favorite, Read("kreacje"), entryStyle);
                                        }
                                        catch (JsonException) { return Empty; }
                        }

                        /// <summary>True when other is the same grouping as this one, ignoring case and order.</summary>
                        public bool SameAs(Groups other)
                        {
                                        // The lists are compared as case-insensitive sets, so
                                        // order and duplicates are ignored: ["House","house"]
                                        // equals ["HOUSE"].
                                        static bool Same(IEnumerable<string> a, IEnumerable<string> b) => new HashSet<string>(a, StringComparer.OrdinalIgnoreCase).SetEquals(b);
                                        // Each level is flattened to its style, a unit separator,
                                        // then its invariant value text. The style therefore
                                        // matches without regard to case, but the value must match
                                        // exactly, so House 3 and house 3 count as the same level.
                                        IEnumerable<string> Flat(IEnumerable<Groups.Level> ls) => ls.Select(l => l.Style + "\x1F" + l.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                        // EntryStyle takes no part in the comparison, so two
                                        // groupings that differ only in entry style count as the
                                        // same.
                                        return Same(Tags, other.Tags) && Same(Styles, other.Styles) && Same(SetTimeNames, other.SetTimeNames)
                                                        && Same(Flat(StrengthLevels), Flat(other.StrengthLevels)) && Same(Flat(EnergyLevels), Flat(other.EnergyLevels))
                                                        && Favorite == other.Favorite && Same(KreacjaNames, other.KreacjaNames);
                        }
        }

        /// <summary>The dropped and skipped tokens of one snapshot, as the report payload carries them.</summary>
        public sealed record TokenReport(IReadOnlyList<string> Dropped, IReadOnlyList<CommentsLine.SkippedToken> Skipped)
        {
                        public bool IsEmpty => Dropped.Count == 0 && Skipped.Count == 0;
        }

        /// <summary>
        /// Null when personal tags are off or the comment field is not exported.
        /// </summary>
        public string? Comments { get; init; }

        /// <summary>
        /// Taken from the first style profile's Rate. Null when personal tags are off, the rating
        /// field is not exported, there are no profiles, or that profile has no rate.
        /// </summary>
        public int? Rating { get; init; }

        /// <summary>
        /// Null unless personal tags are on, the request supplies a colour function, and the first
        /// profile resolves to a non-blank set time name.
        /// </summary>
        public string? Colour { get; init; }

        /// <summary>Fingerprint of the file's intended tags: comment block, comment, rating, colour, standard fields and playlist groups.</summary>
        public string Key { get; init; }

        /// <summary>Tokens the comment composition dropped. Empty when nothing was dropped.</summary>
        public IReadOnlyList<string>? TokensDropped { get; init; }

        /// <summary>Tokens the comment composition skipped. Empty when nothing was skipped.</summary>
        public IReadOnlyList<CommentsLine.SkippedToken>? TokensSkipped { get; init; }

        /// <summary>The dropped and skipped tokens as JSON; null when nothing was dropped or skipped.</summary>
        public string ReportJson()
                        => TokensDropped.Count > 0 || TokensSkipped.Count > 0
                                        ? JsonSerializer.Serialize(new TokenReport(TokensDropped, TokensSkipped))
                                        : null;

        /// <summary>Reads back a ReportJson payload: parse failure reads as "nothing to report", so the inspector renders a resolved track as resolved instead of throwing on its own output.</summary>
        public static TokenReport ParseReport(string json)
        {
                        // Null or empty input gives an empty report. A JSON null literal
                        // deserialises to null and falls back to the same empty report, and
                        // malformed text is caught the same way.
                        if (string.IsNullOrEmpty(json)) return new TokenReport(Array.Empty<string>(), Array.Empty<CommentsLine.SkippedToken>());
                        try { return JsonSerializer.Deserialize<TokenReport>(json) ?? new TokenReport(Array.Empty<string>(), Array.Empty<CommentsLine.SkippedToken>()); }
                        catch (JsonException) { return new TokenReport(Array.Empty<string>(), Array.Empty<CommentsLine.SkippedToken>()); }
        }
        /// <summary>
        /// When built by Compute this is never null: it starts from Groups.Empty and only ever gets
        /// replaced.
        /// </summary>
        public Groups? PlaylistGroups { get; init; }

        /// <summary>
        /// Computed from the same body as Key but with groups.Legacy(). When the groups hold only
        /// tags and styles, with Favorite false and no entry style, the two keys are equal.
        /// </summary>
        public string? LegacyKey { get; init; }

        /// <summary>
        /// Parameter names match the properties, so positional construction and Deconstruct line up
        /// member for member.
        /// </summary>
        public ExportSnapshot(
                        string? Comments,
                        int? Rating,
                        string? Colour,
                        string Key,
                        IReadOnlyList<string>? TokensDropped,
                        IReadOnlyList<CommentsLine.SkippedToken>? TokensSkipped,
                        Groups? PlaylistGroups,
                        string? LegacyKey = null)
        {
                        this.Comments = Comments;
                        this.Rating = Rating;
                        this.Colour = Colour;
                        this.Key = Key;
                        this.TokensDropped = TokensDropped;
                        this.TokensSkipped = TokensSkipped;
                        this.PlaylistGroups = PlaylistGroups;
                        this.LegacyKey = LegacyKey;
        }

        public static ExportSnapshot Compute(TrackMetadata meta, ExportRequest req, string? entryStyle = null)
        {
                        AudioTagWriter.Options opts = req.Options;

                        // The same list goes to every profile's WithinScales call and is not read
                        // again in this method.
                        List<string> skipScale = new();

                        // disp is the copy used for the comment, the block, rating, colour and the
                        // group profiles. The standard fields, tags, favourite and Kreacje are
                        // still read from meta.
                        TrackMetadata disp = meta with { DjingStyleProfiles = meta.DjingStyleProfiles?.Select(p => p.WithinScales(skipScale)).ToList() };
                        // first is the first profile after the scale pass, or null when there are
                        // none; rating and colour come only from it.
                        DjingStyleProfile first = disp.DjingStyleProfiles is { Count: > 0 } prof ? prof[0] : null;

                        string comments = null;
                        string commentBlock = null;
                        string KreacjaName(string id) => req.Names.KreacjaName(id);
                        // Prefers the name resolved from SetTimeId, and falls back to the
                        // profile's own SetTime text when the id is empty or the lookup returns
                        // null.
                        string SetTimeName(DjingStyleProfile p) => (p.SetTimeId is { Length: > 0 } st ? req.Names.SetTimeName(st) : null) ?? p.SetTime;
                        IReadOnlyList<string> dropped = Array.Empty<string>();
                        IReadOnlyList<CommentsLine.SkippedToken> skipped = Array.Empty<CommentsLine.SkippedToken>();
                        // The comment, its block and the token lists are filled only in this
                        // branch. Otherwise both texts stay null and both token lists stay empty,
                        // which also makes ReportJson return null.
                        if (req.PersonalTags && opts.Fields.Contains("comment"))
                        {
                                        // The comment is composed within a character budget, while
                                        // the block uses a separate UTF-8 byte limit. The dropped
                                        // and skipped tokens come from the composed line, not from
                                        // the block.
                                        CommentsLine.Composed block = CommentsLine.Compose(disp, opts.CommentParts, KreacjaName, req.CommentsBudgetChars);
                                        comments = block.Comments;
                                        dropped = block.Line.Dropped;
                                        skipped = block.Line.Skipped;
                                        commentBlock = LandalorCommentBlock.Build(disp, opts.CommentParts, KreacjaName, req.BlockMaxBytesUtf8).Text;
                        }
                       int? rating = req.PersonalTags && opts.Fields.Contains("rating") ? first?.Rate : null;

                        string colour = null;
                        // Uses the same set time lookup as SetTimeName, but only for the first
                        // profile. A blank resolved name leaves colour null without calling
                        // colorFor.
                        if (req.PersonalTags && req.SetTimeColour is { } colorFor && first is not null)
                        {
                                        string st = (first.SetTimeId is { Length: > 0 } sid ? req.Names.SetTimeName(sid) : null) ?? first.SetTime;
                                        if (!string.IsNullOrWhiteSpace(st)) colour = colorFor(st);
                        }

                        // CANONICAL DISTINCT: dedupe by name, ordinal case-insensitive, in first-seen order AFTER the name resolution above. Levels dedupe by
                        // the case-insensitive compound of style and value.
                        Groups groups = Groups.Empty;
                        if (req.PersonalTags)
                        {
                                        // Profiles with a blank style are dropped before every
                                        // group list is built, including set times and levels, so
                                        // a set time on a profile without a style never reaches
                                        // the groups.
                                        List<DjingStyleProfile> profiles = (disp.DjingStyleProfiles ?? Array.Empty<DjingStyleProfile>()).Where(p => !string.IsNullOrWhiteSpace(p.Style)).ToList();

                                        List<Groups.Level> Levels(Func<DjingStyleProfile, int?> pick)
                                        {
                                                        HashSet<string> seenL = new(StringComparer.OrdinalIgnoreCase);
                                                        var levels = new List<Groups.Level>();
                                                        foreach (DjingStyleProfile p in profiles)
                                                        {
                                                                        // Profiles without the picked value are skipped, so
                                                                        // a null strength contributes nothing.
                                                                        if (pick(p) is not int value) continue;
                                                                        string style = p.Style.Trim().Normalize(NormalizationForm.FormC);
                                                                        // Example: House strength 3, house strength 3 and
                                                                        // House strength 4 give the levels House 3 and House
                                                                        // 4. The second is a case-insensitive duplicate, and
                                                                        // the spelling seen first is the one kept.
                                                                        if (seenL.Add(style + "\x1F" + value.ToString(System.Globalization.CultureInfo.InvariantCulture))) levels.Add(new Groups.Level(style, value));
                                                        }
                                                        return levels;
                                        }

                                        // Strength and energy are both gated by the single
                                        // strengthEnergy part.
                                        bool levelsInGroups = opts.CommentParts.Contains("strengthEnergy");
                                        // Each list is filled only when its part is in
                                        // CommentParts and is an empty list otherwise. Favorite is
                                        // copied from the metadata whatever the parts are, but
                                        // only when personal tags are on.
                                        groups = new Groups(
                                                        opts.CommentParts.Contains("tags") ? CanonicalDistinct(meta.Tags ?? Array.Empty<string>()) : new(),
                                                        opts.CommentParts.Contains("djingStyle") ? CanonicalDistinct(profiles.Select(p => p.Style)) : new(),
                                                        opts.CommentParts.Contains("setTime") ? CanonicalDistinct(profiles.Select(SetTimeName)) : new(),
                                                        levelsInGroups ? Levels(p => p.Strength) : new(),
                                                        levelsInGroups ? Levels(p => p.Energy) : new(),
                                                        meta.Favorited,
                                                        opts.CommentParts.Contains("kreacje") ? CanonicalDistinct(meta.Kreacje?.Select(id => KreacjaName(id)) ?? Array.Empty<string>()) : new(),
                                                        null);
                        }
                        // The entry style is applied even when personal tags are off, so an
                        // otherwise empty grouping still serialises and changes Key.
                        if (entryStyle != null) groups = groups with { EntryStyle = entryStyle };

                        // BOTH KEYS, ONE BODY: Key fingerprints the groups as written, LegacyKey the same body with the groups' Legacy() form.
                        string BodyKey(string groupsJson) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\x1F',
                                        commentBlock, comments, rating?.ToString(), colour, StandardFields(meta, opts), groupsJson)))).ToLowerInvariant();

                        // Inside BodyKey the values are joined with a unit separator so adjacent
                        // fields cannot run together. Null values join as empty text, so a null
                        // rating still holds its place. The key is the lowercase hex SHA-256 of
                        // the UTF-8 bytes.
                        return new ExportSnapshot(comments, rating, colour, BodyKey(groups.ToJson()),
                                        dropped, skipped, groups, BodyKey(groups.Legacy().ToJson()));
        }

        internal static List<string> CanonicalDistinct(IEnumerable<string> names)
        {
                        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
                        // Each name is trimmed and NFC-normalised before it is compared, so "
                        // House " and "house" collapse to the first spelling, "House". Null and
                        // blank names are dropped before they reach the seen set.
                        return names.Select(n => n?.Trim().Normalize(NormalizationForm.FormC))
                                        .Where(n => !string.IsNullOrEmpty(n) && seen.Add(n)).Select(n => n!).ToList();
        }

        private static string StandardFields(TrackMetadata meta, AudioTagWriter.Options opts)
        {
                        // Builds field=value entries for the exported standard fields in a fixed
                        // order, so Key changes whenever any exported tag value changes.
                        List<string> parts = new();
                        void Add(string field, string? value)
                        {
                                        // A null value omits the entry entirely instead of writing
                                        // the field name with nothing after it.
                                        if (opts.Fields.Contains(field) && value != null) parts.Add(field + "=" + value);
                        }

                        Add("title", meta.Title);
                        Add("artist", meta.Artist);
                        Add("album", meta.Album);
                        // Genre is added whenever the field is exported, even with no genres at
                        // all, giving "genre=" with an empty list.
                        if (opts.Fields.Contains("genre"))
                        {
                                        IReadOnlyList<string> styles = opts.GenreIncludesStyles ? meta.Styles ?? Array.Empty<string>() : Array.Empty<string>();
                                        // Genres come first, then styles when GenreIncludesStyles
                                        // is set, with case-insensitive duplicates removed and the
                                        // first kept: Techno and techno give genre=Techno.
                                        parts.Add("genre=" + string.Join('|', (meta.Genres ?? Array.Empty<string>()).Concat(styles).Distinct(StringComparer.OrdinalIgnoreCase)));
                        }
                        // BPM is rounded to a whole number, so 127.6 and 128.2 both give bpm=128
                        // and a small tempo difference does not alter Key.
                        Add("bpm", meta.Bpm is double bpm ? Math.Round(bpm).ToString(System.Globalization.CultureInfo.InvariantCulture) : null);
                        // The key format is part of the value, so switching formats changes the
                        // fingerprint even when the musical key stays the same.
                        Add("key", meta.Key == null ? null : opts.KeyFormat + ":" + meta.Key + ":" + meta.KeyCamelot);
                        Add("label", meta.Label);
                        Add("year", meta.Year?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        Add("isrc", meta.Isrc);
                        // Entries are joined with the record separator, and the NFC pass makes
                        // composed and decomposed spellings of the same text give one fingerprint.
                        return string.Join('\x1E', parts).Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Deconstructs into the eight members in constructor order, matching the constructor's
        /// parameters one for one.
        /// </summary>
        public void Deconstruct(out string? Comments, out int? Rating, out string? Colour, out string? Key, out IReadOnlyList<string>? TokensDropped, out IReadOnlyList<CommentsLine.SkippedToken>? TokensSkipped, out Groups? PlaylistGroups, out string? LegacyKey)
        {
                        Comments = this.Comments;
                        Rating = this.Rating;
                        Colour = this.Colour;
                        Key = this.Key;
                        TokensDropped = this.TokensDropped;
                        TokensSkipped = this.TokensSkipped;
                        PlaylistGroups = this.PlaylistGroups;
                        LegacyKey = this.LegacyKey;
        }
}
