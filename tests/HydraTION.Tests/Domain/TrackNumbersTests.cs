/*
 * Track numbering of a session folder: a pool entry and an audio file of the same track share one
 * number, another file gets its own, and a second pass over the folder adds nothing.
 */
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Models;

namespace HydraTION.Tests.Domain;

public sealed class TrackNumbersTests
{
    [Fact]
    public async Task Folder_entries_and_files_get_one_number_per_track()
    {
        using var dir = new TempFolder();
        var session = dir.Sub("2026-01-02_Set");
        using (var db = dir.Database(out _))
            await PoolSeeder.SeedOrMergeAsync(db, session,
                [new PlaylistTrack("Song", ["Artist"], TimeSpan.FromSeconds(200), "sp1", "Set", "")]);
        Mp3.Write(Path.Combine(session, "Artist - Song.mp3"), 1);
        Mp3.Write(Path.Combine(session, "_zamiennik", "Artist - Song.mp3"), 1);
        Mp3.Write(Path.Combine(session, "Other - Tune.mp3"), 1);
        var databasePath = Path.Combine(dir.Path, "downloader.db");

        await TrackNumbers.TryEnsureFolderAsync(databasePath, session);
        await TrackNumbers.TryEnsureFolderAsync(databasePath, session);

        using var read = new DownloaderDbContext(databasePath);
        var entry = read.PoolEntries.Single();
        var row = read.RowIdentities.Single();
        Assert.NotNull(entry.IdentityId);
        Assert.Equal("other - tune", row.NameKey);
        Assert.NotEqual(entry.IdentityId, row.IdentityId);
        Assert.Equal(2, read.TrackIdentities.Count());
    }
}
