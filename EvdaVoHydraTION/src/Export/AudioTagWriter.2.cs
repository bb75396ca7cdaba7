/*
 * Writes enriched metadata into the tags of an audio file using TagLib. Write opens the file and
 * sets each field named in Options.Fields when the metadata has a value for it. BuildComment
 * assembles the comment from FormatStyleProfile and Hashtag, and WriteRating stores the rating.
 * The file is saved once at the end, and Write returns the names of the fields it actually set.
 */
using System.Globalization;
using EvdaVo.HydraTION.Models;
using TagLib;
using TagLib.Id3v2;
using TagLib.Ogg;

namespace EvdaVo.HydraTION.Export;

// Writes enriched metadata into a downloaded audio file's own tags (TagLib#). Supports MP3
// (ID3v2), FLAC (Xiph) and MP4/M4A (iTunes). Only chosen fields are written; field names
// (kreacja / set time) are supplied by the caller. Returns what was actually applied.
public static class AudioTagWriter
{
    /// <summary>
    /// Fields and CommentParts are matched against fixed lowercase keys such as "title" or
    /// "kreacje". A KeyFormat of "camelot" selects Camelot notation; any other value selects
    /// classic.
    /// </summary>
    public sealed record Options(IReadOnlySet<string> Fields, IReadOnlySet<string> CommentParts, string KeyFormat, bool GenreIncludesStyles);

    /// <summary>
    /// Each lookup maps an id to a display name; a null result makes BuildComment show the raw id.
    /// </summary>
    public sealed record Names(Func<string, string?> KreacjaName, Func<string, string?> SetTimeName, Func<string, string?> DjingStyleName);

    public static IReadOnlyList<string> Write(string path, TrackMetadata m, Options o, Names names)
    {
        var done = new List<string>();
        // Disposal happens when Write returns, so Save must run before then.
        using var file = TagLib.File.Create(path);
        var t = file.Tag;

        if (o.Fields.Contains("title")) { t.Title = m.Title; done.Add("title"); }
        if (o.Fields.Contains("artist")) { t.Performers = [m.Artist]; done.Add("artist"); }
        if (o.Fields.Contains("album") && m.Album != null) { t.Album = m.Album; done.Add("album"); }

        // Genre: the track's genres, optionally followed by its finer "styles".
        if (o.Fields.Contains("genre"))
        {
            var genres = (m.Genres ?? []) as IEnumerable<string>;
            var styles = o.GenreIncludesStyles ? (m.Styles ?? []) as IEnumerable<string> : [];
            var genre = genres.Concat(styles).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (genre.Length > 0) { t.Genres = genre; done.Add("genre"); }
        }

        // Math.Round uses banker's rounding by default, so 127.5 gives 128 and 126.5 gives 126.
        if (o.Fields.Contains("bpm") && m.Bpm is { } bpm) { t.BeatsPerMinute = (uint)Math.Round(bpm); done.Add("bpm"); }
        // RenderKey can return null for a blank key; in that case the key is skipped and not
        // reported.
        if (o.Fields.Contains("key") && m.Key != null && RenderKey(m.Key, m.KeyCamelot, o.KeyFormat) is { } key)
        { t.InitialKey = key; done.Add("key"); }
        if (o.Fields.Contains("label") && m.Label != null) { t.Publisher = m.Label; done.Add("label"); }
        if (o.Fields.Contains("year") && m.Year is { } year) { t.Year = (uint)year; done.Add("year"); }
        if (o.Fields.Contains("isrc") && m.Isrc != null) { t.ISRC = m.Isrc; done.Add("isrc"); }

        if (o.Fields.Contains("comment"))
        {
            var comment = BuildComment(m, o, names);
            // If the comment option is on but nothing applies, any existing comment is cleared to
            // null.
            t.Comment = comment.Count > 0 ? string.Join(" | ", comment) : null;
            if (comment.Count > 0) done.Add("comment");
        }

        // The rating comes from the first profile that has a non-null Rate. It is reported only if
        // WriteRating found a tag to hold it.
        if (o.Fields.Contains("rating") && (m.DjingStyleProfiles?.Select(p => p.Rate).FirstOrDefault(r => r.HasValue) is { } rate))
            if (WriteRating(file, rate)) done.Add("rating");

        file.Save();
        return done;
    }

    /// <summary>
    /// If Camelot is requested but the track has no Camelot value, the classic form is used
    /// instead.
    /// </summary>
    private static string? RenderKey(string key, string? camelot, string format) =>
        format == "camelot" ? (camelot ?? ClassicKey(key)) : ClassicKey(key);

    private static List<string> BuildComment(TrackMetadata track, Options options, Names names)
    {
        var parts = new List<string>();
        if (options.CommentParts.Contains("kreacje") && track.Kreacje is { Count: > 0 } kreacje)
            parts.AddRange(kreacje.Select(id => names.KreacjaName(id) ?? id));
        if (options.CommentParts.Contains("tags") && track.Tags is { Count: > 0 } tags)
            parts.AddRange(tags);

        var lines = new List<string>();
        if (parts.Count > 0)
            lines.Add(string.Join(" ", parts.Select(Hashtag).Distinct()));
        // Each of these three options triggers the style line; FormatStyleProfile then decides
        // which details to show.
        if ((options.CommentParts.Contains("djingStyle") || options.CommentParts.Contains("setTime") || options.CommentParts.Contains("strengthEnergy")) && track.DjingStyleProfiles is { Count: > 0 })
            lines.Add(string.Join(" ", track.DjingStyleProfiles.Select(p => FormatStyleProfile(p, options))));
        if (options.CommentParts.Contains("notes") && track.Notes != null)
            lines.Add(track.Notes);
        return lines;
    }

    private static string FormatStyleProfile(DjingStyleProfile p, Options options)
    {
        var fields = new List<string>();
        if (options.CommentParts.Contains("strengthEnergy"))
        {
            if (p.Strength is { } s) fields.Add($"S{s}");
            if (p.Energy is { } e) fields.Add($"E{e}");
            if (p.Rate is { } r) fields.Add($"R{r}");
        }
        // Spaces inside the set time are replaced, so " late night" becomes "late_night".
        if (options.CommentParts.Contains("setTime") && p.SetTime != null) fields.Add(p.SetTime.Trim().Replace(' ', '_'));
        var style = Hashtag(p.Style);
        // For example, a Techno profile with S3, E4, R5 and set time "peak" renders as
        // "#Techno(S3/E4/R5/peak)".
        return fields.Count > 0 ? $"{style}({string.Join("/", fields)})" : style;
    }

    public static string Hashtag(string value)
    {
        // Letters, digits, '_' and '-' are kept, whitespace becomes '_', and everything else is
        // dropped, so "R&B" becomes "RB".
        var clean = new string(value.Trim().Select(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : char.IsWhiteSpace(c) ? '_' : '\0').Where(c => c != '\0').ToArray());
        return "#" + (clean.Length == 0 ? "tag" : clean);
    }

    // "F# major" -> "F#", "B minor" -> "Bm"
    public static string? ClassicKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        var p = key.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Input that is not exactly two words, such as "Am", is returned unchanged.
        if (p.Length != 2) return key;
        // Any second word starting with "min" counts as minor, so "B minor" gives "Bm". Any other
        // second word is treated as major.
        var minor = p[1].StartsWith("min", StringComparison.OrdinalIgnoreCase);
        return p[0] + (minor ? "m" : "");
    }

    // Maps the 1-5 rate to an ID3 popularimeter value (1/64/128/196/255) or FLAC's 0-100 scale.
    private static bool WriteRating(TagLib.File file, int rateInternal)
    {
        // Any rate outside 1 to 4, including 0 or 7, maps to 255.
        byte id3 = rateInternal switch { 1 => 1, 2 => 64, 3 => 128, 4 => 196, _ => 255 };
        // The ID3v2 branch is tried first, except for FLAC, so a non-FLAC file that yields both
        // tag types only gets the popularimeter.
        if (file is not TagLib.Flac.File && file.GetTag(TagTypes.Id3v2, true) is TagLib.Id3v2.Tag id3v2)
        {
            PopularimeterFrame.Get(id3v2, "Windows Media Player 9 Series", true).Rating = id3;
            return true;
        }
        if (file.GetTag(TagTypes.Xiph, true) is XiphComment xiph)
        {
            // For example, a rate of 3 is stored as "60".
            xiph.SetField("RATING", [(rateInternal * 20).ToString(CultureInfo.InvariantCulture)]); // 0-100 scale
            return true;
        }
        // Neither tag type is available, so no rating is written.
        return false;
    }
}
