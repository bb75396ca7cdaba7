/*
 * What an export writes: the track's tags in the audio file (with the personal comment and rating,
 * or without them when personal tags are off), and the rekordbox library that lists the exported
 * copies with the values recorded at export, leaving out copies it cannot vouch for.
 */
using System.Xml.Linq;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Export;
using EvdaVo.HydraTION.Models;
using TagLib.Id3v2;

namespace HydraTION.Tests.Domain;

public sealed class ExportTests
{
    /// <summary>
    /// Every field and every comment part is on, so Written lists all seven fields;
    /// GenreIncludesStyles puts the style "Techno" after the genre "House" in the file's genres.
    /// </summary>
    private static readonly AudioTagWriter.Options AllFields = new(
        new HashSet<string> { "title", "artist", "genre", "bpm", "key", "comment", "rating" },
        new HashSet<string> { "kreacje", "tags", "djingStyle", "setTime", "strengthEnergy", "notes" },
        "classic", GenreIncludesStyles: true);

    /// <summary>
    /// Only "k1" has a name; "k2" gets null and appears by its id as "#k2", and "Peak Time" becomes
    /// "#Peak_Time" with its space replaced. The other two lookups return the id unchanged.
    /// </summary>
    private static readonly AudioTagWriter.Names Names = new(id => id == "k1" ? "Peak Time" : null!, id => id, id => id);

    /// <summary>
    /// From these values the file gets BPM 128 from 127.5 and key "Am" from "A minor", and the note
    /// " late night " is trimmed and joined as "late_night".
    /// </summary>
    private static TrackMetadata Metadata() => new(
        "Artist", "Song", "sp1", null, DateTimeOffset.UtcNow, ["House"], ["Techno"], 127.5, "A minor", null,
        null, null, null, null, null, new Dictionary<string, string>(), new Dictionary<string, ProviderResult>(),
        Tags: ["dark"], Notes: "warm-up only", Kreacje: ["k1", "k2"],
        DjingStyleProfiles: [new DjingStyleProfile("Techno", 3, 3, 5, " late night ")]);

    [Fact]
    public void Tags_comment_and_rating_are_written_into_the_file()
    {
        using var dir = new TempFolder();
        var path = Mp3.Write(Path.Combine(dir.Path, "Artist - Song.mp3"));

        var result = AudioTagWriter.Write(path, Metadata(), AllFields, Names);

        using var file = TagLib.File.Create(path);
        Assert.Equal(["title", "artist", "genre", "bpm", "key", "comment", "rating"], result.Written);
        Assert.Equal(("Song", "Artist", 128u, "Am"), (file.Tag.Title, file.Tag.FirstPerformer, file.Tag.BeatsPerMinute, file.Tag.InitialKey));
        Assert.Equal(["House", "Techno"], file.Tag.Genres);
        // Traced from Metadata: kreacje, then tags as hashtags, then the djing style profiles,
        // then the notes, with " | " between the groups.
        Assert.Equal("#Peak_Time #k2 #dark | #Techno(S3/E3/R5/late_night) | warm-up only", file.Tag.Comment);
        var id3 = (TagLib.Id3v2.Tag)file.GetTag(TagLib.TagTypes.Id3v2);
        // create: false makes Get return null instead of adding a frame, so a missing rating frame
        // fails here.
        Assert.Equal(255, PopularimeterFrame.Get(id3, "Windows Media Player 9 Series", create: false)!.Rating);
    }

    [Fact]
    public void Personal_tags_off_leaves_no_comment_or_rating()
    {
        using var dir = new TempFolder();
        var path = Mp3.Write(Path.Combine(dir.Path, "Artist - Song.mp3"));
        // The first write puts a comment and rating in place, so the second write must remove
        // them, not merely skip adding them.
        AudioTagWriter.Write(path, Metadata(), AllFields, Names);

        var result = AudioTagWriter.Write(path, Metadata(), AllFields, Names, personalTags: false);

        using var file = TagLib.File.Create(path);
        Assert.DoesNotContain("comment", result.Written);
        Assert.Null(file.Tag.Comment);
        Assert.Empty(((TagLib.Id3v2.Tag)file.GetTag(TagLib.TagTypes.Id3v2)).GetFrames<PopularimeterFrame>());
        Assert.Equal("Song", file.Tag.Title);
    }

    [Fact]
    public void Rekordbox_library_lists_vouched_copies_and_their_playlists()
    {
        using var dir = new TempFolder();
        var folder = dir.Sub("export");
        var kept = Mp3.Write(Path.Combine(folder, "Artist - Song.mp3"));
        AudioTagWriter.Write(kept, Metadata(), AllFields, Names);
        var unsnapshotted = Mp3.Write(Path.Combine(folder, "Old - Tune.mp3"), 1);
        // TargetHash is computed only when the file exists, so the missing copy gets an empty
        // hash; the other export values are the same for every record.
        ExportRecord Record(long trackId, string path, string? snapshot) => new()
        {
            ExportId = "e" + trackId, TrackId = trackId, Target = "rekordbox", State = ExportState.ReadyForImport,
            Location = path, LocationNorm = ExportLocation.Normalize(path),
            TargetHash = File.Exists(path) ? AudioStreamHash.FileHash(path) : "",
            XmlSnapshotKey = snapshot, XmlComments = "#dark", XmlRating = 4, XmlColour = "0xFF0000",
        };

        // Record 7 exists and has a snapshot key, 8 exists without one, and 9 names a file never
        // written; the playlist asks for 7 and 8 under the folder "Sets".
        var result = RekordboxXmlGenerator.Write(folder,
            [Record(7, kept, "k7"), Record(8, unsnapshotted, null), Record(9, Path.Combine(folder, "Gone.mp3"), "k9")],
            [new RekordboxXmlGenerator.Playlist("Warm-up", [7, 8], ["Sets"])]);

        Assert.Equal(1, result.Written);
        Assert.Equal([("Gone.mp3", "missing_file"), ("Old - Tune.mp3", "no_snapshot")],
            result.Skipped.Select(s => (s.File, s.Code)).OrderBy(s => s.File).ToList());
        var xml = XDocument.Load(result.Path!);
        var track = Assert.Single(xml.Root!.Element("COLLECTION")!.Elements("TRACK"));
        // Comments "#dark" and Rating "204" come from the record's XmlComments and XmlRating 4,
        // not from the longer comment tag in the file.
        Assert.Equal(
            ("Song", "Artist", "#dark", "204", "MP3 File", RekordboxXmlGenerator.Location(kept)),
            ((string?)track.Attribute("Name"), (string?)track.Attribute("Artist"), (string?)track.Attribute("Comments"),
             (string?)track.Attribute("Rating"), (string?)track.Attribute("Kind"), (string?)track.Attribute("Location")));
        var folderNode = Assert.Single(xml.Root.Element("PLAYLISTS")!.Element("NODE")!.Elements("NODE"));
        var playlist = Assert.Single(folderNode.Elements("NODE"));
        // Entries is 1 because 8 was skipped, leaving one of the playlist's two ids.
        Assert.Equal(("Sets", "Warm-up", "1"), ((string?)folderNode.Attribute("Name"), (string?)playlist.Attribute("Name"), (string?)playlist.Attribute("Entries")));
        // The entry points at collection Key "1", not at track id 7.
        Assert.Equal("1", (string?)Assert.Single(playlist.Elements("TRACK")).Attribute("Key"));
        Assert.False(File.Exists(Path.Combine(folder, RekordboxXmlGenerator.TempFileName)));
    }
}
