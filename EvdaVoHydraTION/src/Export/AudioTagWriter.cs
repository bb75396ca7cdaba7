/*
 * Writes a track's metadata into an audio file's tags through TagLib and reports what it wrote.
 * Write opens the file once and strips any inherited rating for shared copies or when personal
 * tags are off. It sets each standard field whose id is in Options.Fields and whose value is
 * present, then builds the comment in one of two ways: the comment block plus the Comments line
 * for a shared copy, or hashtags, style tokens and notes otherwise. It then writes a rating from
 * the first style profile and saves once. The static constructor sets a process-wide TagLib genre
 * switch before the first write.
 */
using System.Globalization;
using TagLib;
using TagLib.Id3v2;
using EvdaVo.HydraTION.Models;
using Tag = TagLib.Tag;

namespace EvdaVo.HydraTION.Export;

/// <summary>
/// Embeds a track's metadata into the downloaded audio file so library software reads it as file tags.
///
/// The comment line carries the kreacja names and tags as #hashtagged tokens, then each style's token with its
/// strength/energy/rate and set time inside the style token's parentheses, then the free notes.
/// </summary>
public static class AudioTagWriter
{
    /// <summary>Rule-version mark.</summary>
    public const string RuleVersion = "6";

    /// <summary>Token joiner for the comment values.</summary>
    public const string CommentJoiner = " ";

    static AudioTagWriter()
    {
        // Turning numeric genres off makes TagLib store ID3v2 genres as plain text instead of
        // numeric ID3v1 genre references; it is a static setting, so it applies to every TagLib
        // write in the process.
        TagLib.Id3v2.Tag.UseNumericGenres = false;
    }

    /// <summary>
    /// Writes the track's metadata into the downloaded file at <paramref name="path"/>.
    /// </summary>
    /// <param name="path">The downloaded audio file.</param>
    /// <param name="m">The metadata. Copied here so the caller's value is not touched.</param>
    /// <param name="o">Which embedded fields run, how the key is written, and which comment parts embed.</param>
    /// <param name="names">Display-name readers for the comment: kreacja code, set time, DjingStyle.</param>
    /// <param name="personalTags">True by default. Off, the file keeps no <c>Comment</c> and no <c>Rating</c>.</param>
    /// <param name="exportCopy">True for a shared copy: the comment is composed from the comment block and the
    /// Comments line, an inherited rating is removed, and FLAC/Ogg files receive no rating.</param>
    /// <param name="blockMaxBytesUtf8">The comment-block UTF-8 byte cap (default 256).</param>
    /// <param name="commentsBudgetChars">The Comments-line character cap (default 256).</param>
    public static Result Write(
        string path,
        TrackMetadata m,
        Options o,
        Names names,
        bool personalTags = true,
        bool exportCopy = false,
        int blockMaxBytesUtf8 = 256,
        int commentsBudgetChars = 256)
    {
        var skipped = new List<string>();
        // The with-expression builds a new record, so the caller's instance keeps its own list;
        // each profile passes through WithinScales, which receives the skipped list to fill, and a
        // null profile list stays null.
        m = m with { DjingStyleProfiles = m.DjingStyleProfiles?.Select(p => p.WithinScales(skipped)).ToList() };
        // These stay null unless the shared-copy comment branch runs, and they flow unchanged into
        // the Result.
        IReadOnlyList<string> blockDropped = null, blockInvalid = null, droppedTokens = null;
        IReadOnlyList<CommentsLine.SkippedToken> skippedTokens = null;
        string commentsText = default;

        var written = new List<string>();

        // Tag edits are held on the TagLib file object and go to disk only through the single Save
        // below; the using block then releases the file.
        using (var file = TagLib.File.Create(path))
        {
            var tag = file.Tag;

            // Removal runs before any field is set so that an inherited rating cannot survive; on
            // a shared MP3 the metadata's own rate may still be written back as a fresh POPM frame
            // further down.
            if (exportCopy || !personalTags)
                RemoveRating(file);

            // Title and artist are written whenever selected, with no null check, unlike album,
            // label and ISRC.
            if (o.Fields.Contains("title"))
            {
                tag.Title = m.Title;
                written.Add("title");
            }

            if (o.Fields.Contains("artist"))
            {
                // Replaces the whole performer list with the single artist.
                tag.Performers = new[] { m.Artist };
                written.Add("artist");
            }

            if (o.Fields.Contains("album") && m.Album is not null)
            {
                tag.Album = m.Album;
                written.Add("album");
            }

            if (o.Fields.Contains("genre"))
            {
                // Styles join the scraped genres only when the options ask for it.
                var genreValues = (m.Genres ?? []).Concat(o.GenreIncludesStyles ? m.Styles ?? [] : []).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                // An empty result leaves the file's existing genres untouched and does not report
                // "genre".
                if (genreValues.Length > 0)
                {
                    tag.Genres = genreValues;
                    written.Add("genre");
                }
            }

            if (o.Fields.Contains("bpm") && m.Bpm is { } bpmVal)
            {
                // Math.Round defaults to banker's rounding, so 127.5 becomes 128 but 126.5 becomes
                // 126.
                tag.BeatsPerMinute = (uint)Math.Round(bpmVal);
                written.Add("bpm");
            }

            // Camelot format prefers KeyCamelot and falls back to the classic form, while classic
            // format ignores KeyCamelot; for example, "A minor" with no Camelot value gives "Am".
            // The pattern also skips the key when ClassicKey returns null for a whitespace-only
            // key.
            if (o.Fields.Contains("key") && m.Key is not null
                && (o.KeyFormat == "camelot" ? m.KeyCamelot ?? ClassicKey(m.Key) : ClassicKey(m.Key)) is { } keyStr)
            {
                tag.InitialKey = keyStr;
                written.Add("key");
            }

            if (o.Fields.Contains("label") && m.Label is not null)
            {
                tag.Publisher = m.Label;
                written.Add("label");
            }

            if (o.Fields.Contains("year") && m.Year is { } yearVal)
            {
                tag.Year = (uint)yearVal;
                written.Add("year");
            }

            if (o.Fields.Contains("isrc") && m.Isrc is not null)
            {
                tag.ISRC = m.Isrc;
                written.Add("isrc");
            }

            // With personal tags off, the comment is cleared even when "comment" is not among the
            // selected fields.
            if (!personalTags) tag.Comment = null;

            if (personalTags && o.Fields.Contains("comment") && exportCopy)
            {
                // The comment block and the Comments line compose the comment, each within its own cap.
                var block = LandalorCommentBlock.Build(m, o.CommentParts,
                    kreacjaId => names.KreacjaName(kreacjaId), blockMaxBytesUtf8);
                blockDropped = block.Dropped;
                blockInvalid = block.Invalid;
                var commentsLine = CommentsLine.Compose(m, o.CommentParts, 
                    kreacjaId => names.KreacjaName(kreacjaId), commentsBudgetChars);
                commentsText = commentsLine.Comments;
                droppedTokens = commentsLine.Line.Dropped;
                skippedTokens = commentsLine.Line.Skipped;
                var commentValues = new List<string>();
                if (block.Text is not null)
                    commentValues.Add(block.Text);
                // GuardForeignBlock is applied to the Comments line only when no block text
                // precedes it.
                if (commentsLine.Comments is not null)
                    commentValues.Add(block.Text is null
                        ? LandalorCommentBlock.GuardForeignBlock(commentsLine.Comments)
                        : commentsLine.Comments);
                // If neither part has text, the comment is set to null and "comment" is not
                // reported as written.
                tag.Comment = commentValues.Count > 0 ? string.Join(CommentJoiner, commentValues) : null;
                if (commentValues.Count > 0) written.Add("comment");
            }
            else if (personalTags && o.Fields.Contains("comment"))
            {
                // Reading order: the kreacja names and the tags as one run of distinct hashtags, then each style's
                // token in profile order, then the free notes; the groups are joined with " | ".
                var tokens = new List<string>();
                // A kreacja whose name reader returns null is shown by its raw id.
                if (o.CommentParts.Contains("kreacje") && m.Kreacje is { Count: > 0 })
                    tokens.AddRange(m.Kreacje.Select(id => names.KreacjaName(id) ?? id));
                if (o.CommentParts.Contains("tags") && m.Tags is { Count: > 0 })
                    tokens.AddRange(m.Tags);
                var commentValues = new List<string>();
                if (tokens.Count > 0)
                    commentValues.Add(string.Join(CommentJoiner, tokens.Select(Hashtag).Distinct()));
                // Any one of the three parts brings in the style group; with only "djingStyle"
                // selected, each style is a bare hashtag.
                if ((o.CommentParts.Contains("djingStyle") || o.CommentParts.Contains("setTime") || o.CommentParts.Contains("strengthEnergy"))
                    && m.DjingStyleProfiles is { Count: > 0 })
                    commentValues.Add(string.Join(CommentJoiner,
                        m.DjingStyleProfiles.Select(p => FormatStyleProfile(p, o))));
                // setTime is part of the style-profile group, not standalone - see FormatStyleProfile.
                if (o.CommentParts.Contains("notes") && m.Notes is not null) commentValues.Add(m.Notes);
                // For example: "#Peak_Time #dark | #Techno(S3/E4/R5/late_night) | warm-up only".
                tag.Comment = commentValues.Count > 0
                    ? string.Join(" | ", commentValues)
                    : null;
                if (commentValues.Count > 0) written.Add("comment");
            }

            // Only the first profile's Rate counts; if it is null, no rating is written even when
            // later profiles have one.
            if (personalTags && o.Fields.Contains("rating") && m.DjingStyleProfiles is { Count: > 0 } ratedProfiles && ratedProfiles[0].Rate is { } rate)
            {
                // The first profile's rate: MP3 gets a Windows Media Player POPM frame, FLAC/Ogg a RATING field
                // of rate × 20 (not on a shared copy).
                var popularimeter = rate switch { 1 => 1, 2 => 64, 3 => 128, 4 => 196, _ => 255 };
                if (file is TagLib.Flac.File or TagLib.Ogg.File)
                {
                    // A FLAC/Ogg rating is written only for a non-shared file; rate 4 is stored as
                    // the text "80", formatted with the invariant culture.
                    if (!exportCopy && file.GetTag(TagTypes.Xiph, create: true) is TagLib.Ogg.XiphComment xiph)
                    {
                        xiph.SetField("RATING", new[] { (rate * 20).ToString(CultureInfo.InvariantCulture) });
                        written.Add("rating");
                    }
                }
                else if (file.GetTag(TagTypes.Id3v2, create: true) is TagLib.Id3v2.Tag id3)
                {
                    // Get finds or creates the POPM frame for this one user string, so POPM frames
                    // under other user strings are left as they are unless RemoveRating already
                    // cleared them.
                    PopularimeterFrame.Get(id3, "Windows Media Player 9 Series", create: true).Rating = (byte)popularimeter;
                    written.Add("rating");
                }
            }

            file.Save();
        }

        return new Result(written, skipped, blockDropped, blockInvalid, commentsText, droppedTokens, skippedTokens);
    }

    /// <summary>
    /// Removes the ID3v2 POPM frames and the Xiph RATING/FMPS_RATING fields from the file.
    /// </summary>
    private static void RemoveRating(TagLib.File file)
    {
        // Passing create: false avoids adding an empty tag. ToList snapshots the frames so that
        // removing them does not change the sequence being enumerated.
        if (file.GetTag(TagTypes.Id3v2, create: false) is TagLib.Id3v2.Tag id3)
            foreach (var popm in id3.GetFrames<PopularimeterFrame>().ToList()) id3.RemoveFrame(popm);
        if (file.GetTag(TagTypes.Xiph, create: false) is TagLib.Ogg.XiphComment xiph)
        {
            xiph.RemoveField("RATING");
            xiph.RemoveField("FMPS_RATING");
        }
    }

    /// <summary>
    /// For example, style "Deep House" with S3, E4, R5 and set time " late night " gives
    /// "#Deep_House(S3/E4/R5/late_night)". The set time is used as stored, not passed through
    /// SetTimeName.
    /// </summary>
    private static string FormatStyleProfile(DjingStyleProfile p, Options o)
    {
        // One style profile's token: strength/energy/rate belong to the strengthEnergy part, the set time to the
        // setTime part; both sit inside the parentheses after the style's hashtag.
        var setting = new List<string>();
        if (o.CommentParts.Contains("strengthEnergy"))
        {
            if (p.Strength is { } s) setting.Add($"S{s}");
            if (p.Energy is { } e) setting.Add($"E{e}");
            if (p.Rate is { } r) setting.Add($"R{r}");
        }

        if (o.CommentParts.Contains("setTime") && p.SetTime is not null)
            setting.Add(p.SetTime.Trim().Replace(' ', '_'));
        var style = Hashtag(p.Style);
        return setting.Count > 0 ? $"{style}({string.Join("/", setting)})" : style;
    }

    /// <summary>
    /// Renders a tag/style name as a <c>#hashtag</c>: whitespace becomes <c>_</c>, other punctuation drops.
    /// </summary>
    public static string Hashtag(string value)
    {
        // Letters, digits, '_' and '-' are kept, whitespace becomes '_', and everything else is
        // dropped. For example, "Drum & Bass" becomes "Drum__Bass" with two underscores, because
        // each space around the dropped '&' is converted.
        var slug = new string(value.Trim().Select(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : char.IsWhiteSpace(c) ? '_' : '\0').Where(c => c != '\0').ToArray());
        // A value that empties out, such as "&&" or "", becomes "#tag".
        return "#" + (slug.Length > 0 ? slug : "tag");
    }

    /// <summary>
    /// "A minor" → <c>Am</c>.
    /// </summary>
    public static string? ClassicKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        // Only a two-word key is converted. "F# major" gives "F#", "A Minor" gives "Am" because
        // the "min" check ignores case, and one-word or three-word keys such as "C sharp minor"
        // come back unchanged.
        var parts = key.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2) return key;
        var minor = parts[1].StartsWith("min", StringComparison.OrdinalIgnoreCase);
        return parts[0] + (minor ? "m" : "");
    }

    /// <summary>Which embedded fields run, how the key is written, and which comment parts embed.</summary>
    /// <param name="Fields">Embedded-fields, by id.</param>
    /// <param name="CommentParts">The parts the comment embeds.</param>
    /// <param name="KeyFormat">Initial-key format: classic or Camelot.</param>
    /// <param name="GenreIncludesStyles">Off: scraped genres only; true adds the style names.</param>
    public sealed record Options(IReadOnlySet<string> Fields, IReadOnlySet<string> CommentParts, string KeyFormat, bool GenreIncludesStyles);

    /// <summary>Display-name readers for the comment.</summary>
    /// <param name="KreacjaName">Kreacja code → name.</param>
    /// <param name="SetTimeName">Set-time id → name.</param>
    /// <param name="DjingStyleName">DjingStyle id → style name.</param>
    public sealed record Names(
        Func<string, string> KreacjaName,
        Func<string, string> SetTimeName,
        Func<string, string> DjingStyleName);

    /// <summary>What the helper wrote and what it skipped or dropped.</summary>
    /// <param name="Written">The fields written.</param>
    /// <param name="Skipped">Ids skipped under the scales rule.</param>
    /// <param name="BlockDropped">Comment-block tokens dropped to fit the byte cap.</param>
    /// <param name="BlockInvalid">Comment-block tokens that failed the UTF-8 boundary guard.</param>
    /// <param name="XmlComments">The composed Comments line, or null when it was not composed.</param>
    /// <param name="TokensDropped">Comments-line tokens dropped to fit the budget.</param>
    /// <param name="TokensSkipped">Comments-line tokens skipped.</param>
    public sealed record Result(
        IReadOnlyList<string> Written,
        IReadOnlyList<string> Skipped,
        IReadOnlyList<string>? BlockDropped = null,
        IReadOnlyList<string>? BlockInvalid = null,
        string? XmlComments = null,
        IReadOnlyList<string>? TokensDropped = null,
        IReadOnlyList<CommentsLine.SkippedToken>? TokensSkipped = null);
}
