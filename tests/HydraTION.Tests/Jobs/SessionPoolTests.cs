/*
 * A session's track pool and its aliases through the program as Main joins it. A playlist session
 * runs on the Spotify and Soulseek stand-ins (three tracks, none found), which seeds its pool; an
 * entry is added (a repeat gets 409 with the existing one), edited, undone, disabled, restored and
 * duplicated, and the pool is exported as CSV. Aliases are added up to the per-track limit
 * (MELDALIX_ALIAS_MAX_PER_TRACK=2), edited, switched off and on, deleted, and a prompt action is
 * refused when unknown. A CSV session takes an appended CSV: preview, a refused file, the import.
 */
using System.Net;
using System.Text;
using HydraTION.Tests.Start;

namespace HydraTION.Tests.Jobs;

/// <summary>
/// Sits in StartCollection, so xUnit runs it one at a time with the other tests of that collection.
/// </summary>
[Collection(nameof(StartCollection))]
public sealed class SessionPoolTests
{
    [Fact]
    public async Task Pool_entries_aliases_and_csv_import()
    {
        // All three tracks are made with Shared false, so the Soulseek share holds no file and
        // every track ends not found.
        using var standIns = new StandInEnvironment();
        string playlist = standIns.Playlist("PoolJobPlaylist0000001", "Pool Job",
            ("Orbital", "Halcyon", false), ("Orbital", "Chime", false), ("Orbital", "Belfast", false));
        // Sets the alias limit to 2, so the third alias added below is refused and the alias list
        // reports max 2.
        using var app = new TempDashboard(("MELDALIX_ALIAS_MAX_PER_TRACK", "2"));
        await Run(app, playlist);
    }

    private static async Task Run(TempDashboard app, string playlist)
    {
        // The accounts must be stored before the session run is posted.
        await StandInEnvironment.SaveAccountsAsync(app);
        var (status, body) = await app.Json(HttpMethod.Post, "/api/sessions/run", new
        {
            name = "", targetKind = "playlist", target = new { playlistUrl = playlist },
            filters = new { }, sessionName = "Pool Job",
        });
        Assert.Equal(HttpStatusCode.OK, status);
        // The session folder name is the last segment of the returned directory. It is escaped so
        // it can go into the pool URL.
        string name = Path.GetFileName(body.GetProperty("queueResult").GetProperty("sessionDirectory").GetString()!);
        string s = "/api/sessions/" + Uri.EscapeDataString(name) + "/pool";
        // Waits until every queue item is in a final state before the pool is read.
        await StandInEnvironment.QueueWhenIdleAsync(app);

        (status, body) = await app.Json(HttpMethod.Post, s + "/seed");
        // Running the session has already seeded the pool, so an explicit seed reports
        // AlreadySeeded.
        Assert.Equal("AlreadySeeded", body.GetProperty("outcome").GetString());
        (_, body) = await app.Json(HttpMethod.Get, s);
        // Entries keep the playlist order, which makes entries[1] Chime.
        Assert.Equal(["Halcyon", "Chime", "Belfast"], body.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("title").GetString()));
        // States are keyed by lowercase "artist - title".
        Assert.Equal("notFound", body.GetProperty("states").GetProperty("orbital - chime").GetString());
        long chime = body.GetProperty("entries")[1].GetProperty("id").GetInt64();

        (status, body) = await app.Json(HttpMethod.Post, s + "/entries", new { title = "Satan", artist = "Orbital", durationSeconds = 400 });
        Assert.Equal(HttpStatusCode.OK, status);
        long satan = body.GetProperty("id").GetInt64();
        (status, body) = await app.Json(HttpMethod.Post, s + "/entries", new { title = "Chime", artist = "Orbital", durationSeconds = 360 });
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Equal(chime, body.GetProperty("id").GetInt64());
        (status, body) = await app.Json(HttpMethod.Post, s + "/entries", new { title = "Lush", artist = "Orbital", durationSeconds = -1 });
        Assert.Equal("invalid_duration", body.GetProperty("code").GetString());

        (status, body) = await app.Json(HttpMethod.Post, $"{s}/entries/{chime}/edit", new { title = "Chime (Live)", artist = "Orbital", durationSeconds = 380, setDuration = true });
        Assert.Equal(HttpStatusCode.OK, status);
        var undo = new { previous = body.GetProperty("previous"), current = body.GetProperty("current") };
        (status, _) = await app.Json(HttpMethod.Post, $"{s}/entries/{chime}/undo", undo);
        Assert.Equal(HttpStatusCode.OK, status);
        (status, body) = await app.Json(HttpMethod.Post, $"{s}/entries/{chime}/undo", undo);
        Assert.Equal("undo_stale", body.GetProperty("code").GetString());
        (status, _) = await app.Json(HttpMethod.Post, $"{s}/entries/{satan}/disable");
        Assert.Equal(HttpStatusCode.OK, status);
        (_, body) = await app.Json(HttpMethod.Get, s + "/entries");
        Assert.Equal(3, body.GetArrayLength());
        (_, body) = await app.Json(HttpMethod.Post, $"{s}/entries/{satan}/restore");
        Assert.Equal(satan, body.GetProperty("id").GetInt64());
        (status, _) = await app.Json(HttpMethod.Post, $"{s}/entries/{chime}/duplicate", new { title = "Chime (Edit)", artist = "Orbital", durationSeconds = 200 });
        Assert.Equal(HttpStatusCode.OK, status);
        string csv = await app.Client.GetStringAsync(s + "/export");
        // The leading newline means a data row, not the header. Chime is the playlist's second
        // track, so it lasts 5 + 1 = 6 seconds, shown as 0:06. The undo therefore restored both
        // the title and the duration, not the edited 380.
        Assert.Contains("\nChime,Orbital,0:06", csv);
        Assert.Contains("\nChime (Edit),Orbital,3:20", csv);

        (_, body) = await app.Json(HttpMethod.Get, s + "/aliases/options");
        Assert.Contains("flac", body.GetProperty("formats").EnumerateArray().Select(f => f.GetString()));
        (_, body) = await app.Json(HttpMethod.Post, $"{s}/entries/{chime}/aliases", new { query = "orbital chime 1989", format = "flac" });
        long alias = body.GetProperty("alias").GetProperty("id").GetInt64();
        (status, _) = await app.Json(HttpMethod.Post, $"{s}/entries/{chime}/aliases", new { query = "chime ffrr", format = "mp3", minQuality = "mp3=320" });
        Assert.Equal(HttpStatusCode.OK, status);
        (status, body) = await app.Json(HttpMethod.Post, $"{s}/entries/{chime}/aliases", new { query = "chime original" });
        Assert.Equal("alias_limit_reached", body.GetProperty("code").GetString());
        (status, body) = await app.Json(HttpMethod.Post, $"{s}/aliases/{alias}/edit", new { query = "orbital chime oak", format = "wav" });
        Assert.Equal("orbital chime oak", body.GetProperty("alias").GetProperty("query").GetString());
        (_, body) = await app.Json(HttpMethod.Post, $"{s}/aliases/{alias}/disable");
        Assert.False(body.GetProperty("alias").GetProperty("enabled").GetBoolean());
        (_, body) = await app.Json(HttpMethod.Post, $"{s}/aliases/{alias}/enable");
        Assert.True(body.GetProperty("alias").GetProperty("enabled").GetBoolean());
        (status, _) = await app.Json(HttpMethod.Post, $"{s}/aliases/{alias}/delete");
        Assert.Equal(HttpStatusCode.OK, status);
        (_, body) = await app.Json(HttpMethod.Get, $"{s}/entries/{chime}/aliases");
        Assert.Equal(1, body.GetProperty("aliases").GetArrayLength());
        Assert.Equal(2, body.GetProperty("max").GetInt32());
        (_, body) = await app.Json(HttpMethod.Get, s + "/alias-prompts");
        Assert.Equal(0, body.GetProperty("waitingCount").GetInt32());
        (_, body) = await app.Json(HttpMethod.Post, $"{s}/entries/{chime}/alias-prompt/defer");
        Assert.False(body.GetProperty("changed").GetBoolean());
        (status, _) = await app.Json(HttpMethod.Post, $"{s}/entries/{chime}/alias-prompt/forget");
        Assert.Equal(HttpStatusCode.BadRequest, status);

        (_, body) = await app.Json(HttpMethod.Post, "/api/sessions/from-csv", Upload("title,artist,duration\nHalcyon,Orbital,9:27\nChime,Orbital,6:00\n", "Csv Job"));
        string c = "/api/sessions/" + Uri.EscapeDataString(body.GetProperty("folder").GetString()!) + "/pool";
        // The appended CSV uses semicolons and is read with separator "auto". Its Chime row is
        // already in the pool.
        var append = Upload("title;artist;duration\nChime;Orbital;6:00\nBelfast;Orbital;7:50\n", null);
        (status, body) = await app.Json(HttpMethod.Post, c + "/import/preview", append);
        // The Chime row is left out of firstRows, so Belfast comes first, and it is reported in
        // duplicates as 2.
        Assert.Equal("Belfast", body.GetProperty("preview").GetProperty("firstRows")[0].GetProperty("title").GetString());
        Assert.Equal(2, body.GetProperty("preview").GetProperty("duplicates")[0].GetInt32());
        (status, body) = await app.Json(HttpMethod.Post, c + "/import", Upload("foo;bar\n1;2\n", null));
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("missing_header", body.GetProperty("code").GetString());
        (status, body) = await app.Json(HttpMethod.Post, s + "/import", append);
        Assert.Equal("pool_unavailable", body.GetProperty("code").GetString());
        (status, body) = await app.Json(HttpMethod.Post, c + "/import", append);
        Assert.Equal(1, body.GetProperty("added").GetInt32());
        (_, body) = await app.Json(HttpMethod.Get, c + "/entries");
        Assert.Equal(3, body.GetArrayLength());
    }

    /// <summary>
    /// Builds an upload body. The CSV is sent as Base64 of its UTF-8 bytes, with encoding and
    /// separator left to "auto". A null sessionName is used for appends to an existing session.
    /// </summary>
    private static object Upload(string csv, string? sessionName) => new
    {
        fileName = "tracks.csv", contentBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(csv)),
        encoding = "auto", separator = "auto", sessionName,
    };
}
