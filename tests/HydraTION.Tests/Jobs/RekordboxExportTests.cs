/*
 * Export to Rekordbox through the program as Main joins it (Debug build: the licence gate
 * observes): a session folder with two accepted MP3s and one still pending review, the collection
 * folder set in settings.json. The preview counts and flags without copying, the export copies and
 * tags the accepted files and stamps their sidecars, the pending one is refused, the XML lists the
 * copies and the reveal answers as the code does off macOS. A second test holds the preview to the
 * runner: for one batch it predicts the runner's codes, and copies nothing itself.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Xml.Linq;
using EvdaVo.HydraTION.Export;
using EvdaVo.HydraTION.Models;
using HydraTION.Tests.Domain;
using HydraTION.Tests.Start;
using static HydraTION.Tests.Jobs.TempDashboard;

namespace HydraTION.Tests.Jobs;

/// <summary>
/// Sits in StartCollection, so xUnit runs it one at a time with the other tests of that collection.
/// </summary>
[Collection(nameof(StartCollection))]
public sealed class RekordboxExportTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own scratch folder, and
    /// Dispose removes it after the test.
    /// </summary>
    private readonly TempFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task Preview_export_xml_and_reveal()
    {
        using var app = new TempDashboard();
        var root = app.Root.FullName;
        // The Rekordbox collection folder sits under the scratch folder, outside the dashboard
        // root. The preview must leave it empty.
        var collection = _dir.Sub("rekordbox");
        var session = Directory.CreateDirectory(Path.Combine(root, ".music", "quarantine", "S1")).FullName;
        // The last argument is the length in seconds. Giving each file a different length keeps
        // the three files apart.
        Mp3.Write(Path.Combine(session, "Artist A - One.mp3"), 3);
        Mp3.Write(Path.Combine(session, "Artist B - Two.mp3"), 4);
        // Of the three files, only this one is refused (not_exportable_prefix), and no copy of it
        // may appear in the collection.
        Mp3.Write(Path.Combine(session, "K__Artist C - Three.mp3"), 5);
        // Only track A gets a sidecar. Its tag "dark" later shows up as "#dark" in the copy's
        // comment, and its style "Techno" as a playlist node in the XML.
        File.WriteAllText(Path.Combine(session, "Artist A - One.metadata.json"), JsonSerializer.Serialize(new
        {
            artist = "Artist A", title = "One", fetchedAtUtc = DateTimeOffset.UtcNow, sources = new { }, providers = new { },
            tags = new[] { "dark" }, djingStyleProfiles = new[] { new { style = "Techno", rate = 4 } },
        }));
        File.WriteAllText(Path.Combine(root, ".music", "settings.json"), JsonSerializer.Serialize(new
        {
            fieldPriorities = new { }, tags = Array.Empty<string>(), kreacje = Array.Empty<object>(), djingStyles = Array.Empty<object>(),
            export = new { collectionDirectory = collection, managerBaseUrl = StandIn.Url },
        }));
        var client = app.Client;
        // The same body goes to both the preview and the export, so both judge the same three
        // files.
        var body = new { session = "S1", files = new[] { "Artist A - One.mp3", "Artist B - Two.mp3", "K__Artist C - Three.mp3" } };

        using var preview = await Document(await client.PostAsJsonAsync("/api/export/rekordbox/preview", body));
        // selected counts every name sent (3). toExport counts only the two not refused.
        Assert.Equal((3, 2), (preview.RootElement.GetProperty("selected").GetInt32(), preview.RootElement.GetProperty("toExport").GetInt32()));
        Assert.Equal("not_exportable_prefix", preview.RootElement.GetProperty("skipped")[0].GetProperty("code").GetString());
        Assert.Equal(1, preview.RootElement.GetProperty("notes").GetProperty("mp3Rating").GetInt32());
        // The preview only reports. The empty collection proves that nothing was copied.
        Assert.Empty(Directory.EnumerateFiles(collection));

        using var export = await Document(await client.PostAsJsonAsync("/api/export/rekordbox", body));
        // The results come back in the order the files were sent, so the refused file is last.
        var codes = export.RootElement.GetProperty("results").EnumerateArray().Select(r => r.GetProperty("code").GetString());
        Assert.Equal(["ready_for_import", "ready_for_import", "not_exportable_prefix"], codes);
        // The copy keeps the source file name. Its title comes from the sidecar. If the comment is
        // null, the second part is null and the check fails.
        using (var copy = TagLib.File.Create(Path.Combine(collection, "Artist A - One.mp3")))
            Assert.Equal(("One", true), (copy.Tag.Title, copy.Tag.Comment?.Contains("#dark")));
        // The export stamps ExportedAtUtc back into the source sidecar in the session folder.
        Assert.NotNull(TrackMetadata.Read(Path.Combine(session, "Artist A - One.metadata.json"))!.ExportedAtUtc);
        // The refused file is not copied even under its name without the prefix.
        Assert.False(File.Exists(Path.Combine(collection, "Artist C - Three.mp3")));

        using var xml = await Document(await client.PostAsJsonAsync("/api/export/rekordbox/xml", new { }));
        Assert.True(xml.RootElement.GetProperty("xml_written").GetBoolean());
        // Single() throws if the collection holds no XML file or more than one.
        var library = XDocument.Load(Directory.EnumerateFiles(collection, "*.xml").Single());
        // Order() sorts the names, so the order of tracks in the XML does not matter.
        Assert.Equal(["One", "Two"], library.Descendants("COLLECTION").Elements("TRACK").Select(t => (string)t.Attribute("Name")!).Order());
        Assert.Contains(library.Descendants("NODE"), n => (string?)n.Attribute("Name") == "Techno");

        // The reveal is called on every OS, but its answer is checked only off macOS.
        using var reveal = await client.PostAsJsonAsync("/api/export/rekordbox/reveal", new { });
        if (!OperatingSystem.IsMacOS())
            Assert.Equal((HttpStatusCode.BadRequest, "reveal_not_supported"),
                (reveal.StatusCode, (await Document(reveal)).RootElement.GetProperty("code").GetString()));
    }

    [Fact]
    public async Task The_preview_predicts_the_runner_and_copies_nothing()
    {
        // The database context stays open for the whole test. The path it gives out feeds the open
        // factory below.
        using var db = _dir.Database(out var databasePath);
        var session = _dir.Sub("S2");
        var target = _dir.Sub("out");
        // Both inputs carry the same artist, title and Spotify id sp1, so they aim at one
        // destination.
        TrackMetadata Meta(string id) => TrackMetadata.Empty("Artist F", "Six", id);
        // Two downloads of one track would meet at one destination: the second is decided by the first.
        var inputs = new List<ExportPreview.Input>
        {
            new("x1.mp3", Mp3.Write(Path.Combine(session, "x1.mp3"), 2), "Artist F", "Six", "sp1", Meta("sp1"), "S2", false),
            new("x2.mp3", Mp3.Write(Path.Combine(session, "x2.mp3"), 3), "Artist F", "Six", "sp1", Meta("sp1"), "S2", false),
        };
        var request = new ExportRequest(target,
            new AudioTagWriter.Options(ExportSettings.AllFields.ToHashSet(), ExportSettings.AllCommentParts.ToHashSet(), "classic", true),
            new AudioTagWriter.Names(id => id, id => id, id => id), PersonalTags: true);
        // Each call builds a new context with its connection configured. The preview and the
        // runner share this factory.
        Func<EvdaVo.HydraTION.Data.DownloaderDbContext> open = () =>
        {
            var c = new EvdaVo.HydraTION.Data.DownloaderDbContext(databasePath);
            c.ConfigureConnection();
            return c;
        };

        // The preview judges the whole batch at once, before the runner runs anything.
        var preview = await ExportPreview.EvaluateAsync(open, inputs, request, CancellationToken.None);
        Assert.Empty(Directory.EnumerateFileSystemEntries(target));

        var runner = new ExportRunner(open);
        var run = new List<string>();
        // Runs the inputs one at a time in list order and records each outcome as "code/reason".
        // An empty reason gives "ready_for_import/".
        foreach (var i in inputs)
            run.Add((await runner.RunAsync(new ExportItem(i.FilePath!, i.Artist, i.Title, i.SpotifyTrackId, i.Meta, i.Session), request)) is var o
                ? o.Code + "/" + o.Reason : "");
        // x1 is copied first. x2 then meets x1's copy at the same destination, so it needs a
        // decision.
        Assert.Equal(["ready_for_import/", "needs_decision/source_changed"], run);
        Assert.Equal(["x1.mp3"], preview.Export.Select(e => e.File));
        // The preview gives x2 the same code and reason as the runner did, and its Batch names x1,
        // the file in the batch that decides it.
        Assert.Equal(("x2.mp3", "needs_decision", "source_changed", "x1.mp3"),
            (preview.Skipped[0].File, preview.Skipped[0].Code, preview.Skipped[0].Reason, preview.Skipped[0].Batch));
    }
}
