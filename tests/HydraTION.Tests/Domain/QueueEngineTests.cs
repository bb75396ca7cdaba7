/*
 * The download queue end to end against the Soulseek stand-in: the engine is built the way the
 * dashboard's queue host builds it, a one-track playlist is enqueued, and the track is searched for,
 * downloaded into the session folder and recorded in the database with its accepted source. A
 * cancel that lands before a search starts or as a search or a transfer returns (found, not found,
 * transferred) ends the row Cancelled with the queue's text, and nothing is downloaded.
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

        var (enqueued, items) = await RunToIdleAsync(NewEngine(dir, [track]));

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

    [Fact]
    public async Task A_cancel_landing_around_a_search_or_transfer_ends_the_row_cancelled()
    {
        using var dir = new TempFolder();
        using (dir.Database(out _)) { }
        Mp3.Write(Path.Combine(dir.Sub("share", "Artist"), "Artist - Found.mp3"));
        Mp3.Write(Path.Combine(dir.Sub("share", "Artist"), "Artist - Sent.mp3"));
        Mp3.Write(Path.Combine(dir.Sub("share", "Artist"), "Artist - Early.mp3"));
        using var variables = new EnvironmentVariables();
        variables.Set("SOULSEEK_STANDIN_SHARE", Path.Combine(dir.Path, "share"));
        var tracks = new[] { "Found", "Missing", "Sent", "Early" }
            .Select(title => new PlaylistTrack(title, ["Artist"], TimeSpan.FromSeconds(5), "sp-" + title, "Set", "https://open.spotify.com/playlist/set"))
            .ToList();
        DownloadQueueEngine? engine = null;
        void CancelRow(string title) => engine!.Cancel(engine.Snapshot().Single(i => i.Title == title).Id);
        // "Early" is cancelled the moment the dispatcher shows it searching, before its search task runs
        // (or at the first report that shows it active, should its search have ended before that).
        var early = false;
        void CancelEarly(EngineEvent _)
        {
            if (!early && engine?.Snapshot().SingleOrDefault(i => i.Title == "Early" && i.State is QueueState.Searching or QueueState.WaitingSlot or QueueState.Downloading) is { } row)
                early = engine.Cancel(row.Id);
        }
        engine = NewEngine(dir, tracks, _ => new CancelOnReturn(new SoulseekDownloadService(), CancelRow), CancelEarly);
        var (enqueued, items) = await RunToIdleAsync(engine);

        Assert.All(items, i => Assert.Equal((QueueState.Cancelled, "msg.queue.cancelled"), (i.State, i.MessageKey)));
        Assert.Empty(Directory.GetFiles(enqueued.SessionDirectory, "*.mp3", SearchOption.AllDirectories));
    }

    /// <summary>Enqueues the playlist, waits until the queue is idle, and disposes the engine.</summary>
    private static async Task<(EnqueueResult Enqueued, IReadOnlyList<QueueItemSnapshot> Items)> RunToIdleAsync(DownloadQueueEngine engine)
    {
        try
        {
            var enqueued = await engine.EnqueuePlaylistAsync(new DownloadRequest("https://open.spotify.com/playlist/set", "Set", QualityFilter.Default));
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            while (!engine.IsIdle) await Task.Delay(100, timeout.Token);
            return (enqueued, engine.Snapshot());
        }
        finally
        {
            // Disposal waits for the rows' last database writes, which follow their final state.
            await engine.DisposeAsync();
        }
    }

    private static DownloadQueueEngine NewEngine(TempFolder dir, List<PlaylistTrack> tracks,
        Func<QualityFilter, ISoulseekDownloadService>? soulseekFactory = null, Action<EngineEvent>? report = null) => new(
            credentials: new DownloaderCredentials("spotify-id", "spotify-secret", "user", "password"),
            quarantineRoot: dir.Sub("quarantine"),
            report: report ?? (_ => { }),
            soulseekFactory: soulseekFactory,
            playlistLoader: (_, _) => Task.FromResult(tracks),
            databasePath: Path.Combine(dir.Path, "downloader.db"),
            allowUnit: _ => true,
            soulseekCredentials: () => ("user", "password"));

    /// <summary>
    /// The stand-in's search and transfer, which cancel the row just as they return: "Sent" once
    /// its file is transferred, "Found" and "Missing" once their search is answered.
    /// </summary>
    private sealed class CancelOnReturn(SoulseekDownloadService inner, Action<string> cancel) : ISoulseekDownloadService
    {
        public Task ConnectAsync(string username, string password) => inner.ConnectAsync(username, password);
        public bool IsConnected => inner.IsConnected;
        public int? WishlistIntervalSeconds => inner.WishlistIntervalSeconds;
        public ValueTask DisposeAsync() => inner.DisposeAsync();
        public Task<SearchAttemptResult> FindWishlistCandidatesAsync(PlaylistTrack track, CancellationToken cancellationToken = default, QualityFilter? filter = null)
            => inner.FindWishlistCandidatesAsync(track, cancellationToken, filter);

        public async Task<SearchAttemptResult> FindCandidatesAsync(PlaylistTrack track, CancellationToken cancellationToken = default, QualityFilter? filter = null)
        {
            var found = await inner.FindCandidatesAsync(track, cancellationToken, filter);
            if (track.Title is "Found" or "Missing") cancel(track.Title);
            return found;
        }

        public async Task DownloadAsync(SoulseekFileCandidate candidate, string destinationPath, CancellationToken cancellationToken = default,
            Action<Soulseek.TransferStates, double>? onProgress = null)
        {
            await inner.DownloadAsync(candidate, destinationPath, cancellationToken, onProgress);
            if (destinationPath.Contains("Sent")) cancel("Sent");
        }
    }
}
