/*
 * The downloader database: a new file migrates to the newest schema with no model drift, a session
 * with its tracks and its pool is written and read back in a new context, the removal journal keeps
 * rows without a destination, and an existing database gets a copy before the migration that
 * renumbers tracks.
 */
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace HydraTION.Tests.Domain;

public sealed class DatabaseTests
{
    [Fact]
    public void New_database_migrates_to_the_newest_schema()
    {
        using var dir = new TempFolder();
        using var db = dir.Database(out _);

        Assert.Empty(db.Database.GetPendingMigrations());
        // The first applied migration must be the initial one, and HasPendingModelChanges false
        // means the model matches the newest migration snapshot.
        Assert.EndsWith("_InitialCreate", db.Database.GetAppliedMigrations().First());
        Assert.False(db.Database.HasPendingModelChanges());
        // A fresh file has nothing to renumber, so no copy is made.
        Assert.Empty(Directory.GetFiles(dir.Path, "*.before-*"));
    }

    [Fact]
    public async Task Session_tracks_and_pool_are_written_and_read_back()
    {
        using var dir = new TempFolder();
        var sessionDirectory = dir.Sub("sessions", "2026-01-02_Set");
        // The second track has an empty Spotify id, which the loop below passes as null.
        PlaylistTrack[] tracks =
        [
            new("Song", ["Artist"], TimeSpan.FromSeconds(200), "sp1", "Set", "https://open.spotify.com/playlist/x"),
            new("Tune", ["Other"], TimeSpan.FromSeconds(180), "", "Set", "https://open.spotify.com/playlist/x"),
        ];
        long sessionId;
        using (var db = dir.Database(out _))
        {
            var session = await DownloadSessionService.CreateAsync(db, null, "{\"reject\":\"flac\"}",
                tracks.Select(SelectionItem.FromPlaylistTrack).ToList());
            sessionId = session.Id;
            foreach (var t in tracks)
                await TrackPersistenceService.EnsureTrackAsync(db, t.SpotifyId is "" ? null : t.SpotifyId,
                    t.Title, t.PrimaryArtist, (int)t.Duration.TotalMilliseconds);
            // A second call with the same Spotify id finds the row instead of adding one.
            await TrackPersistenceService.EnsureTrackAsync(db, "sp1", "Song", "Artist", 200000);
            // No pool exists yet for this folder, so the seeder must report Seeded rather than a
            // merge.
            var pool = await PoolSeeder.SeedOrMergeAsync(db, sessionDirectory, tracks);
            Assert.Equal(PoolSeeder.MergeOutcome.Seeded, pool.Outcome);
        }

        // A new context on the same file reads from disk rather than from entities the writing
        // context still tracks.
        using var read = new DownloaderDbContext(Path.Combine(dir.Path, "downloader.db"));
        var stored = read.DownloadSessions.Single();
        Assert.Equal(sessionId, stored.Id);
        Assert.Equal("{\"reject\":\"flac\"}", stored.FiltersSnapshot);
        Assert.False(string.IsNullOrEmpty(stored.IndexSnapshotHash));
        // Exactly two track rows exist, which shows that the repeated EnsureTrackAsync for sp1
        // added none.
        Assert.Equal(["Song", "Tune"], read.Tracks.OrderBy(t => t.Id).Select(t => t.Title).ToList());
        var poolSession = read.PoolSessions.Single();
        Assert.Equal(PoolSeeder.FolderKeyOf(sessionDirectory), poolSession.FolderKey);
        Assert.Equal(PoolSeeder.FromPlaylistJson, poolSession.SeededFrom);
        var entries = read.PoolEntries.Where(e => e.PoolSessionId == poolSession.Id).OrderBy(e => e.Position).ToList();
        // Positions start at 1 in playlist order; the track with a Spotify id keeps it and has no
        // merge key, while the one without gets the merge key "Other - Tune" built from artist and
        // title.
        Assert.Equal([(1, "Song", "sp1", (string?)null), (2, "Tune", null, "Other - Tune")],
            entries.Select(e => (e.Position, e.Title, e.SpotifyId, e.MergeKey)).ToList());
    }

    [Fact]
    public void A_removal_journals_a_row_without_destination()
    {
        using var dir = new TempFolder();
        // The database is opened only to create it and then disposed at once, so the removal works
        // on a file that already exists.
        using (dir.Database(out var databasePath)) { }
        var file = Mp3.Write(Path.Combine(dir.Sub("Set"), "Artist - Song.mp3"), 1);

        var outcome = new AudioRemoval(Path.Combine(dir.Path, "downloader.db")).Remove("Set", file, RemovalKind.FileDelete);

        Assert.False(File.Exists(file));
        // Any result other than Failed is accepted here.
        Assert.NotEqual(RemovalResult.Failed, outcome.Result);
        using var read = new DownloaderDbContext(Path.Combine(dir.Path, "downloader.db"));
        var row = read.FileOperations.Single();
        Assert.Equal(("done", null, nameof(RemovalKind.FileDelete)), (row.State, row.DestinationPath, row.Kind));
    }

    [Fact]
    public void Existing_database_is_copied_before_the_renumbering_migration()
    {
        using var dir = new TempFolder();
        var databasePath = Path.Combine(dir.Path, "downloader.db");
        using (var old = new DownloaderDbContext(databasePath))
        {
            var migrations = old.Database.GetMigrations().ToList();
            // This picks the migration just before the one ending in _O1NumerUtworu and migrates
            // only that far, giving an older database; if no such migration existed, FindIndex
            // would give -1 and the indexing would throw.
            var before = migrations[migrations.FindIndex(m => m.EndsWith("_O1NumerUtworu")) - 1];
            old.GetService<IMigrator>().Migrate(before);
        }

        using (var db = new DownloaderDbContext(databasePath))
            DownloaderDatabase.Migrate(db);

        // Exactly one copy must exist, and since only the migrated file has track_identity, the
        // copy was taken before the renumbering migration ran.
        var copy = Assert.Single(Directory.GetFiles(dir.Path, "downloader.before-numbers-*.db"));
        Assert.True(HasTable(databasePath, "track_identity"));
        Assert.False(HasTable(copy, "track_identity"));
    }

    private static bool HasTable(string path, string table)
    {
        // Pooling is off so disposing the connection releases the file, letting the temporary
        // folder be deleted.
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        // The table name is bound as a parameter, and a count of 1 means that table exists.
        command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = $name";
        command.Parameters.AddWithValue("$name", table);
        return Convert.ToInt64(command.ExecuteScalar()) == 1;
    }
}
