/*
 * The download queue end to end against the Soulseek stand-in: the engine is built the way the
 * dashboard's queue host builds it, a one-track playlist is enqueued, and the track is searched for,
 * downloaded into the session folder and recorded in the database with its accepted source.
 */
using System.Security.Cryptography;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

namespace HydraTION.Tests.Domain;

public sealed class QueueEngineTests
{
    [Fact]
    public async Task Enqueued_track_is_found_and_downloaded_into_the_session_folder()
    {
        using var dir = new TempFolder();
        using (dir.Database(out _)) { }
        var databasePath = Path.Combine(dir.Path, "downloader.db");
        var shared = Mp3.Write(Path.Combine(dir.Sub("share", "Artist"), "Artist - Song.mp3"));
        using var variables = new EnvironmentVariables();
        variables.Set("SOULSEEK_STANDIN_SHARE", Path.Combine(dir.Path, "share"));
        var track = new PlaylistTrack("Song", ["Artist"], TimeSpan.FromSeconds(5), "sp1", "Set", "https://open.spotify.com/playlist/set");

        var engine = new DownloadQueueEngine(
            credentials: new DownloaderCredentials("spotify-id", "spotify-secret", "user", "password"),
            quarantineRoot: dir.Sub("quarantine"),
            report: _ => { },
            playlistLoader: (_, _) => Task.FromResult(new List<PlaylistTrack> { track }),
            databasePath: databasePath,
            allowUnit: _ => true,
            soulseekCredentials: () => ("user", "password"));
        EnqueueResult enqueued;
        IReadOnlyList<QueueItemSnapshot> items;
        try
        {
            enqueued = await engine.EnqueuePlaylistAsync(new DownloadRequest("https://open.spotify.com/playlist/set", "Set", QualityFilter.Default));
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            while (!engine.IsIdle) await Task.Delay(100, timeout.Token);
            items = engine.Snapshot();
        }
        finally
        {
            // Disposal waits for the row's last database writes, which follow its final state.
            await engine.DisposeAsync();
        }

        Assert.Equal(1, enqueued.Added);
        var item = Assert.Single(items);
        Assert.Equal((QueueState.Downloaded, "Artist - Song.mp3"), (item.State, item.FileName));
        var downloaded = Path.Combine(enqueued.SessionDirectory, "Artist - Song.mp3");
        Assert.Equal(File.ReadAllBytes(shared), File.ReadAllBytes(downloaded));
        using var read = new DownloaderDbContext(databasePath);
        var row = read.Tracks.Single();
        Assert.Equal(("sp1", "Song", "Artist"), (row.SpotifyId, row.Title, row.Artist));
        Assert.Equal(SHA256.HashData(File.ReadAllBytes(downloaded)), row.ContentHash);
        var source = read.TrackSources.Single(s => s.Id == row.AcceptedSourceId);
        Assert.Equal(("materialized", downloaded), (source.State, source.FilePath));
    }
}
