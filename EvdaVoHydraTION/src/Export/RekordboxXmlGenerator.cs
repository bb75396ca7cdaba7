using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Models;
using TagLib;
using IoFile = System.IO.File;
using IoPath = System.IO.Path;
using IoDirectory = System.IO.Directory;

namespace EvdaVo.HydraTION.Export;

/// <summary>
/// Builds the rekordbox XML library file (collection plus playlists) for
/// the tracks last exported to a folder.
/// </summary>
public static class RekordboxXmlGenerator
{
    public const string FileName = "landaLor-rekordbox.xml";
    public const string TempFileName = ".landaLor-rekordbox.xml.tmp";

    // Older name of the "Build Up" set time; it gets the same default colour.
    private const string LegacyBuildOn = "Build On";

    /// <summary>Number of ID3v1 standard genres a numeric genre may expand to.</summary>
    internal const int Id3v1GenreCount = 80;

    // --- Writer ------------------------------------------------------

    public static Result Write(
        string folder,
        IEnumerable<ExportRecord> records,
        IReadOnlyList<Playlist>? playlists = null)
    {
        var (xml, written, skipped, tokenReports) = Build(folder, records, playlists);

        var path = IoPath.Combine(folder, FileName);
        var tempPath = IoPath.Combine(folder, TempFileName);

        // BOM-less UTF-8.
        IoFile.WriteAllText(tempPath, xml, new UTF8Encoding(false));
        // Temp file + replace, never a direct write, so an interrupted
        // write does not leave a half-written library behind.
        var existedBefore = IoFile.Exists(path);
        IoFile.Move(tempPath, path, overwrite: true);

        return new Result(written, skipped, path, TokenReports: tokenReports, ExistedBefore: existedBefore);
    }

    /// <summary>Stars → Rekordbox's Rating units (51 = one star).</summary>
    public static int? RatingOf(ExportRecord r) => r.XmlRating is { } stars ? stars * 51 : null;

    /// <summary>
    /// Distinct snapshot tracks that would be written WITHOUT a rating.
    /// Each track counts once.
    /// </summary>
    public static int CountWithoutRating(IEnumerable<ExportRecord> rows) =>
        rows.Where(r => r.XmlSnapshotKey is not null && RatingOf(r) is null)
            .Select(r => r.TrackId)
            .Distinct()
            .Count();

    /// <summary>
    /// The library rows and the written-copy pass, with no file I/O beyond
    /// reading tags: the temp-file write lives in <see cref="Write"/>.
    /// </summary>
    internal static (string Xml, int Written, IReadOnlyList<SkippedTrack> Skipped,
        IReadOnlyList<TokenReport> TokenReports) Build(
        string folder,
        IEnumerable<ExportRecord> records,
        IReadOnlyList<Playlist>? playlists = null)
    {
        var tracks = new List<TrackValues>();
        var skipped = new List<SkippedTrack>();
        var tokenReports = new List<TokenReport>();

        // Ordinal order by normalised location gives a stable file order,
        // so the XML of two exports can be compared line by line.
        foreach (var record in records.OrderBy(r => r.LocationNorm, StringComparer.Ordinal))
        {
            var path = ResolveOnDisk(folder, record.Location);
            if (path is null)
            {
                skipped.Add(new SkippedTrack(IoPath.GetFileName(record.Location), Skip.MissingFile));
                continue;
            }

            try
            {
                // Guard before any read: a track modified since export is
                // left out of the XML.
                if (!ExportCopyCheck.Unchanged(record, path))
                {
                    skipped.Add(new SkippedTrack(IoPath.GetFileName(path), Skip.ModifiedSinceExport));
                    continue;
                }

                // A track may only enter the XML with EXACTLY the comment that
                // was written to its audio file, and this record is the SOLE
                // source for it. A track with no snapshot was exported by a
                // build that predates this column; its live tags may have
                // drifted since, so it is not rebuilt from them.
                // Only a re-export writes the baseline.
                if (record.XmlSnapshotKey is null)
                {
                    skipped.Add(new SkippedTrack(IoPath.GetFileName(path), Skip.NoSnapshot));
                    continue;
                }

                var values = ReadCopy(path);

                var groupsJson = ExportSnapshot.Groups.Parse(record.XmlGroups);

                var entryStyle = groupsJson.EntryStyle;
                if (entryStyle is not null)
                    values = values with { Name = $"{values.Name} [{entryStyle}]" };

                tracks.Add(values with
                {
                    Comments = record.XmlComments,
                    Rating = RatingOf(record),
                    Colour = record.XmlColour,
                    DbTrackId = record.TrackId,
                    AliasId = record.AliasStyleId,
                });

                // Only copies whose trigger tokens were trimmed get a report entry.
                var report = ExportSnapshot.ParseReport(record.XmlTokenReport);

                if (!report.IsEmpty)
                    tokenReports.Add(new TokenReport(IoPath.GetFileName(path), report.Dropped, report.Skipped));
            }
            // Unreadable copy: omit the track but leave the export and the
            // rest of the library intact, reported rather than silent.
            catch (Exception e) when (e is CorruptFileException or UnsupportedFormatException
                or IOException or UnauthorizedAccessException)
            {
                skipped.Add(new SkippedTrack(IoPath.GetFileName(path), Skip.Unreadable));
            }
        }

        return (Render(tracks, playlists ?? []), tracks.Count, skipped, tokenReports);
    }

    /// <summary>
    /// The file in the export folder whose normalised location matches the
    /// record's location; null when the folder or the file is missing.
    /// </summary>
    internal static string? ResolveOnDisk(string folder, string recordLocation)
    {
        if (!IoDirectory.Exists(folder))
            return null;

        var wanted = ExportLocation.Normalize(recordLocation);

        foreach (var path in IoDirectory.EnumerateFiles(folder))
            if (ExportLocation.Normalize(path) == wanted)
                return path;

        return null;
    }

    /// <summary>
    /// The name→colour table for set times: the user's own set times
    /// (matched by any of their names) first, then the starter palette's
    /// defaults for the seeded names.
    /// </summary>
    public static Func<string, string?> SetTimeColourTable(
        IReadOnlyList<Definition> setTimes)
    {
        var defaults = AppSettings.DefaultSetTimes().ToDictionary(
            d => DefinitionIndex.NameKey(d.Name),
            d => RekordboxPalette.XmlColour(d.Color),
            StringComparer.Ordinal);

        defaults[DefinitionIndex.NameKey(LegacyBuildOn)] =
            defaults[DefinitionIndex.NameKey("Build Up")];

        // Built ONCE for the table, not per lookup.
        var own = new DefinitionIndex([], setTimes);

        return name
            => (own.SetTimeByAnyName(name) is { } definition
                    ? RekordboxPalette.XmlColour(definition.Color)
                    : null)
                ?? defaults.GetValueOrDefault(DefinitionIndex.NameKey(name));
    }

    // --- Written copy ------------------------------------------------

    /// <summary>
    /// Reads a shipped copy's display fields from its tags. ID3v2 genre
    /// text comes from the raw TCON frames; numeric genre indices expand
    /// through TagLib's ID3v1 table.
    /// </summary>
    internal static TrackValues ReadCopy(string path)
    {
        using var file = TagLib.File.Create(path);
        var tag = file.Tag;

        var genre = file.GetTag(TagTypes.Id3v2) is TagLib.Id3v2.Tag
            ? Join(RawId3.TextFrames(path, "TCON").Select(ExpandNumericGenre))
            : Join(tag.Genres.Select(ExpandNumericGenre));

        return new TrackValues(
            Location: Location(path),
            Name: Blank(tag.Title),
            Artist: Blank(Join(tag.Performers)),
            Album: Blank(tag.Album),
            Genre: Blank(genre),
            Comments: null,                 // supplied by Build from the record
            Rating: null,                   // likewise
            Colour: null,                   // likewise
            Label: Blank(tag.Publisher),
            Year: tag.Year == 0 ? null : tag.Year,
            Kind: KindOf(path));
    }

    /// <summary>rekordbox's display names for the four supported shipping
    /// containers.</summary>
    internal static string? KindOf(string path) => IoPath.GetExtension(path).ToLowerInvariant() switch
    {
        ".mp3" => "MP3 File",
        ".flac" => "FLAC File",
        ".m4a" => "M4A File",
        ".wav" => "WAV File",
        _ => null,
    };

    /// <summary>
    /// XML 1.0 admits only #x9/#xA/#xD plus [#x20–#xD7FF], [#xE000–#xFFFD]
    /// and [#x10000–#x10FFFF], and <see cref="XAttribute"/> rejects any
    /// other character with an <see cref="ArgumentException"/>. One
    /// control character in a tag would otherwise abort the whole export,
    /// so such characters are removed here.
    /// </summary>
    internal static string StripInvalidXmlChars(string value)
    {
        var sb = new StringBuilder(value.Length);

        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];

            if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
            {
                sb.Append(c).Append(value[++i]);
                continue;
            }

            var allowed = c is '\t' or '\n' or '\r'
                || (c is >= '\x20' and <= '\uD7FF')
                || (c is >= '\uE000' and <= '\uFFFD');

            if (allowed)
                sb.Append(c);
        }

        return sb.ToString();
    }

    /// <summary>Standard POPM 0–255 → the 0–5 star scale; 0 is unrated.</summary>
    internal static int PopmToStars(byte popm) => popm switch
    {
        < 1 => 0,
        < 32 => 1,
        < 96 => 2,
        < 160 => 3,
        < 224 => 4,
        _ => 5,
    };

    /// <summary>
    /// Expands a GENRE value that is just an ID3v1 byte index ("17", "(3)")
    /// into its text name (TagLib's fixed table). Guarded on the EXACT shape,
    /// start-to-end — "1970s", "8bit" and friends are real genre names and
    /// must never expand. An out-of-table number is returned unchanged.
    /// </summary>
    internal static string? ExpandNumericGenre(string? value)
    {
        if (value is null)
            return null;

        var match = Regex.Match(value.Trim(), @"^(?:\((\d{1,3})\)|(\d{1,3}))$", RegexOptions.CultureInvariant);

        if (!match.Success)
            return value;

        var index = int.Parse(
            match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value,
            CultureInfo.InvariantCulture);

        return index < Id3v1GenreCount
            ? TagLib.Genres.Audio[index]
            : value;
    }

    private static string? Join(IEnumerable<string?> values)
        => string.Join(", ", values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v!.Trim()));

    private static string? Blank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v;

    /// <summary>Rekordbox stores LOCATION as RFC2396 percent-encoded URI
    /// with <c>/</c> kept for the separators.</summary>
    public static string Location(string absolutePath)
    {
        var segments = IoPath.GetFullPath(absolutePath)
            .Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select((s, i) => i == 0 && s.Length == 2 && s[1] == ':' ? s : Uri.EscapeDataString(s));

        return "file://localhost/" + string.Join("/", segments);
    }

    // --- rekordbox's idea of the file --------------------------------

    /// <summary>A playlist to write: its name, its members and an optional
    /// folder path it sits under.</summary>
    public sealed record Playlist(string Name, IReadOnlyList<EntryRef> Entries, IReadOnlyList<string>? Folder = null);

    /// <summary>A playlist member: the database track id and the alias id
    /// of the copy (0 = the plain original copy).</summary>
    public readonly record struct EntryRef(long TrackId, int AliasId = 0)
    {
        public static implicit operator EntryRef(long trackId) => new(trackId);
    }

    internal sealed record TrackValues(
        string Location,
        string? Name,
        string? Artist,
        string? Album,
        string? Genre,
        string? Comments,
        int? Rating,
        string? Colour,
        string? Label,
        uint? Year,
        string? Kind = null,
        long DbTrackId = 0,
        int AliasId = 0);

    private static string Render(IReadOnlyList<TrackValues> tracks, IReadOnlyList<Playlist> playlists)
    {
        var collection = new XElement("COLLECTION",
            new XAttribute("Entries", tracks.Count.ToString(CultureInfo.InvariantCulture)));

        // Attribute order is fixed: identity fields first, Location last.
        var nextTrackId = 0;
        foreach (var t in tracks)
        {
            var el = new XElement("TRACK", new XAttribute("TrackID", (++nextTrackId).ToString(CultureInfo.InvariantCulture)));
            VolumeAttribute(el, "Name", t.Name);
            VolumeAttribute(el, "Artist", t.Artist);
            VolumeAttribute(el, "Album", t.Album);
            VolumeAttribute(el, "Genre", t.Genre);
            VolumeAttribute(el, "Comments", t.Comments);
            VolumeAttribute(el, "Label", t.Label);

            // Year in decimal.
            VolumeAttribute(el, "Year", t.Year is { } year ? year.ToString(CultureInfo.InvariantCulture) : null);
            // rekordbox's own name for the file type.
            VolumeAttribute(el, "Kind", t.Kind);
            VolumeAttribute(el, "Rating", t.Rating?.ToString(CultureInfo.InvariantCulture));
            VolumeAttribute(el, "Colour", t.Colour);

            VolumeAttribute(el, "Location", t.Location);

            collection.Add(el);
        }

        // Playlist key per (track id, alias): the 1-based position of its
        // first TRACK in the collection. A membership with no written track
        // is not renderable and is skipped.
        var playlistTrackIds = tracks
            .Select((t, i) => (Ref: new EntryRef(t.DbTrackId, t.AliasId), Position: i + 1))
            .Where(x => x.Ref.TrackId != 0)
            .GroupBy(x => x.Ref)
            .ToDictionary(g => g.Key, g => g.First().Position);

        var playlistsNode = new XElement("NODE",
            new XAttribute("Type", "0"), new XAttribute("Name", "ROOT"));

        // ROOT → nested folder nodes → playlists by path.
        var tree = new FolderNode();

        foreach (var p in playlists)
        {
            var keys = p.Entries
                .Where(playlistTrackIds.ContainsKey)
                .Select(id => playlistTrackIds[id])
                .ToList();

            var name = StripInvalidXmlChars(p.Name);

            if (keys.Count == 0 || name.Length == 0)
                continue;

            var playlist = new XElement("NODE",
                new XAttribute("Name", name), new XAttribute("Type", "1"),
                new XAttribute("KeyType", "0"),
                new XAttribute("Entries", keys.Count.ToString(CultureInfo.InvariantCulture)));

            foreach (var key in keys)
                playlist.Add(new XElement("TRACK", new XAttribute("Key", key.ToString(CultureInfo.InvariantCulture))));

            var node = tree;
            foreach (var segment in p.Folder ?? [])
            {
                var dbSegment = StripInvalidXmlChars(segment);
                node = node.Child(dbSegment);
            }
            node.Playlists.Add((name, playlist));
        }

        var folderCount = tree.FillInto(playlistsNode);
        playlistsNode.Add(new XAttribute("Count",
            folderCount.ToString(CultureInfo.InvariantCulture)));

        var xml = new XDocument(
            // COLLECTION comes before PLAYLISTS.
            new XDeclaration("1.0", "UTF-8", null),
            new XElement("DJ_PLAYLISTS",
                new XAttribute("Version", "1.0.0"),
                new XElement("PRODUCT",
                    new XAttribute("Name", "EvdaVo.HydraTION"),
                    new XAttribute("Version", "1"),
                    new XAttribute("Company", "")),
                collection,
                new XElement("PLAYLISTS", playlistsNode)));

        return xml.Declaration + Environment.NewLine + xml.Root;
    }

    private static void VolumeAttribute(XElement element, string name, string? value)
    {
        // Empty and null are one thing: no value, no attribute.
        string? cleaned = value == null ? null : StripInvalidXmlChars(value);
        if (!string.IsNullOrEmpty(cleaned))
            element.Add(new XAttribute(name, cleaned));
    }

    // --- Outcome -----------------------------------------------------

    /// <summary>Codes for why a track was left out of the XML.</summary>
    public static class Skip
    {
        public const string MissingFile = "missing_file";
        public const string ModifiedSinceExport = "modified_since_export";
        public const string Unreadable = "unreadable";
        public const string NoSnapshot = "no_snapshot";
    }

    public sealed record SkippedTrack(string File, string Code);

    /// <summary>One written copy's trimmed trigger tokens, for the dialog's
    /// review list. File is the on-disk name; Dropped are the token
    /// spellings; Skipped keep their reason.</summary>
    public sealed record TokenReport(
        string File,
        IReadOnlyList<string> Dropped,
        IReadOnlyList<CommentsLine.SkippedToken> Skipped);

    /// <summary>
    /// Outcome of a write: tracks written, tracks skipped with their codes,
    /// the file path (null when no XML was written) and the token reports.
    /// </summary>
    public sealed record Result(
            int Written,
            IReadOnlyList<SkippedTrack> Skipped,
            string? Path,
            string? Reason = null,
            bool ExistedBefore = false,
            IReadOnlyList<TokenReport>? TokenReports = null)
    {
        public bool XmlWritten => Path is not null;
    }
}
