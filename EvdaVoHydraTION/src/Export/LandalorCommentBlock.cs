using System.Text;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Tags;

namespace EvdaVo.HydraTION.Export;

/// <summary>
/// The one place that knows the <c>/* k:v / k:v … */</c> comment block: assembly and parsing.
/// </summary>
public static class LandalorCommentBlock
{
    /// <summary>
    /// The comment <b>budget</b> in UTF-8 bytes. Over it, we drop fields from the end and say which.
    /// </summary>
    public const int DefaultMaxBytesUtf8 = 256;

    /// <summary>The opening mark of our block.</summary>
    public const string Open = "/*";

    /// <summary>The closing mark of our block.</summary>
    public const string Close = "*/";

    /// <summary>The separator between tokens.</summary>
    public const string Joiner = " / ";

    /// <summary>The truncation marker: it says "there's more than there fits".</summary>
    public const string Trimmed = "…";

    /// <summary>The leading marker put before a foreign comment that starts like our block.</summary>
    public const string Marker = "· ";

    /// <summary>
    /// Whether the comment starts with our opening mark, after leading whitespace.
    /// </summary>
    public static bool StartsWithBlockOpen(string? comment)
        => comment is not null && comment.TrimStart().StartsWith(Open, StringComparison.Ordinal);

    /// <summary>
    /// Protection against a foreign block: a user comment that starts with <c>/*</c> would be read as ours.
    /// With a leading <c>·</c>, it no longer is.
    /// </summary>
    public static string GuardForeignBlock(string original)
        => StartsWithBlockOpen(original) ? Marker + original : original;

    /// <summary>
    /// Regardless of the part selection: the colour goes along with personal tags; the rating for FLAC/M4A
    /// goes along with personal tags when the rating field is selected.
    /// </summary>
    public readonly record struct XmlCarriesResult(bool Colour, bool RatingFlacM4a);

    /// <summary>
    /// Colour depends only on personalTags. The FLAC/M4A rating also needs the Rating key in
    /// fields.
    /// </summary>
    public static XmlCarriesResult XmlCarries(
        IReadOnlySet<string> fields, IReadOnlySet<string> commentParts, bool personalTags)
        => new(Colour: personalTags, RatingFlacM4a: personalTags && fields.Contains(Field.Rating));

    /// <summary>Keys in their order — this order is also the cut-off order (cut from the end).</summary>
    public static class Field
    {
        public const string DjSet = "djSet";
        public const string SetTime = "setTime";
        public const string Energy = "energy";
        public const string Strength = "strength";
        public const string Rating = "rating";
        public const string Kreacje = "kreacje";
        public const string Favorite = "favorite";

        /// <summary>
        /// Build adds fields in this same sequence, so Favorite is the first field cut when the
        /// text is over budget.
        /// </summary>
        public static readonly string[] Order =
            [DjSet, SetTime, Energy, Strength, Rating, Kreacje, Favorite];
    }

    /// <summary>
    /// Assembly result. Dropped fields are those that didn't fit into the budget;
    /// Invalid fields had values that couldn't be formatted.
    /// </summary>
    public sealed record Built(string? Text, IReadOnlyList<string> Dropped, IReadOnlyList<string> Invalid);

    /// <summary>
    /// Assembly from the data, key order = cut-off order (dropped from the end first).
    /// Values that don't exist are skipped; values that can't be formatted are skipped and their key is
    /// recorded in <see cref="Built.Invalid"/>. If nothing remains, <see cref="Built.Text"/> is <c>null</c>
    /// (write nothing). The budget counts UTF-8 bytes.
    /// </summary>
    public static Built Build(
        TrackMetadata m, IReadOnlySet<string> parts, Func<string, string> kreacjaName,
        int maxBytesUtf8 = DefaultMaxBytesUtf8)
    {
        // Only the first DJing-style profile counts.
        var profile = m.DjingStyleProfiles is { Count: > 0 } p ? p[0] : null;

        // Each invalid key is listed once, in the order its first failure occurred.
        var invalid = new List<string>();
        // Key → token strings (e.g. kreacje as a series): dropped whole or not at all.
        var fields = new List<(string Key, List<string> Tokens)>();

        // Each value is formatted through the token rules — same rules as parsing: if it doesn't
        // pass, the value is left out and its key is recorded as invalid.
        void Add(string key, IEnumerable<LandalorTag> tags)
        {
            var tokens = new List<string>();
            foreach (var tag in tags)
            {
                // A tag whose formatting throws ArgumentException is skipped, but the key's other
                // tags still count. A kreacje series can therefore be partly written while its key
                // is also reported as invalid.
                try { tokens.Add(TagRules.Format(tag)); }
                catch (ArgumentException)
                {
                    if (!invalid.Contains(key)) invalid.Add(key);
                }
            }
            // A key that yields no formatted tokens adds no field, so it can never appear in the
            // dropped list.
            if (tokens.Count > 0) fields.Add((key, tokens));
        }

        // Each field comes along only when its part is selected; the favourite mark always does.
        if (profile is not null && parts.Contains("djingStyle")
            && !string.IsNullOrWhiteSpace(profile.Style))
            Add(Field.DjSet, [new DjSetTag(profile.Style)]);

        if (profile is not null && parts.Contains("setTime")
            && !string.IsNullOrWhiteSpace(profile.SetTime))
            Add(Field.SetTime, [new SetTimeTag(profile.SetTime)]);

        // The strengthEnergy part also controls the rating. Each of the three values is added only
        // when its nullable int has a value.
        if (profile is not null && parts.Contains("strengthEnergy"))
        {
            if (profile.Energy is int energy) Add(Field.Energy, [new EnergyTag(energy)]);
            if (profile.Strength is int strength) Add(Field.Strength, [new StrengthTag(strength)]);
            if (profile.Rate is int rate) Add(Field.Rating, [new RateTag(rate)]);
        }

        // Each id becomes its own token under the single kreacje key. When kreacjaName returns
        // null, the raw id is used instead.
        if (parts.Contains("kreacje") && m.Kreacje is { Count: > 0 })
            Add(Field.Kreacje, m.Kreacje.Select(id => (LandalorTag)new KreacjaTag(kreacjaName(id) ?? id)));

        // The favourite mark does not depend on parts.
        if (m.Favorited)
            Add(Field.Favorite, [FavoriteTag.Instance]);

        // There is nothing to write, but invalid keys are still reported.
        if (fields.Count == 0)
            return new Built(null, [], invalid);

        var dropped = new List<string>();
        // The loop runs at most once per field. If even the first field plus the marker is over
        // budget, it ends with every key dropped.
        while (fields.Count > 0)
        {
            var candidate = Compose(fields.SelectMany(f => f.Tokens), trimmed: dropped.Count > 0);
            // The check counts bytes, not characters: "…" is one char but three UTF-8 bytes.
            if (Encoding.UTF8.GetByteCount(candidate) <= maxBytesUtf8)
                return new Built(candidate, dropped.AsEnumerable().Reverse().ToList(), invalid);

            // End-cut: last key away, then compose again (order kept).
            dropped.Add(fields[^1].Key);
            // Keys are recorded in cut order and reversed on return, so cutting favorite and then
            // kreacje reports [kreacje, favorite].
            fields.RemoveAt(fields.Count - 1);
        }

        // Nothing fits — no text, but the budget held.
        return new Built(null, dropped.AsEnumerable().Reverse().ToList(), invalid);
    }

    private static string Compose(IEnumerable<string> tags, bool trimmed)
    {
        var every = tags.ToList();
        if (trimmed) every.Add(Trimmed);
        // The result is the opening mark, a space, the tokens joined by " / ", a space and the
        // closing mark.
        return $"{Open} {string.Join(Joiner, every)} {Close}";
    }

    /// <summary>
    /// The result of a parsing: the tokens recognised by the tag rules in <see cref="Tags"/>, all other
    /// tokens in <see cref="UserTags"/>; <see cref="WasTrimmed"/> when the block holds the truncation marker.
    /// </summary>
    public sealed record Parsed(
        IReadOnlyList<LandalorTag> Tags, IReadOnlyList<string> UserTags, bool WasTrimmed);

    /// <summary>
    /// Parses the block at the start of the comment.
    /// No block or no closing mark → <c>null</c>.
    /// </summary>
    public static Parsed? Parse(string? comment)
    {
        // A null comment, or one without the opening mark, yields null.
        if (!StartsWithBlockOpen(comment)) return null;

        var start = comment!.Length - comment.TrimStart().Length;
        var close = comment.IndexOf(Close, start + Open.Length, StringComparison.Ordinal);
        if (close < 0) return null;

        // Only the text between the marks is read. Anything after the closing mark is ignored.
        var inner = comment[(start + Open.Length)..close];
        var tags = new List<LandalorTag>();
        var userTags = new List<string>();
        bool trimmed = false;
        // Splitting on '/' with trimming undoes the " / " joiner, and empty pieces from adjacent
        // slashes are skipped.
        foreach (var raw in inner.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The marker is recognised in any position, not only at the end.
            if (raw == Trimmed)
            {
                trimmed = true;
                continue;
            }
            // Tokens that TagRules.Parse rejects are kept verbatim as user tags.
            if (TagRules.Parse(raw) is { } parsed)
                tags.Add(parsed.Tag);
            else
                userTags.Add(raw);
        }
        return new Parsed(tags, userTags, trimmed);
    }
}
