/*
 * Downloads at most one wish-list track per call, then merges a session's saved track pool with
 * the current playlist snapshot. The wish-list path picks the next candidate and finds its session
 * folder. It skips archived or marked sessions and tracks whose Spotify id is already queued. It
 * then searches the network, records why a track was refused, downloads the best match and marks
 * its source accepted with a content hash. The pool merge returns only pool tracks still on the
 * snapshot, or null so the caller keeps the snapshot it has.
 */
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Services;

public sealed partial class DownloadQueueEngine : IAsyncDisposable
{
    /// <summary>
    /// The loop repeats only when a session is skipped; every other path returns, so one call
    /// handles at most one download.
    /// </summary>
    private async Task ProcessOneWishlistCandidateAsync(ISoulseekDownloadService soulseek, CancellationToken ct)
    {
        await using var db = NewDb();
        // Collects the ids of skipped tracks so the selector does not hand back the same
        // candidate, which would otherwise make the loop spin forever.
        var exclude = new HashSet<long>();

        while (true)
        {
            var src = await WishlistCandidateSelector.NextCandidateAsync(db, ct, exclude);
            if (src is null)
                return;

            var track = await db.Tracks.FindAsync([src.TrackId], ct);
            if (track is null)
                return;
            var directory = await TrackSessionDirectoryResolver.ResolveAsync(db, track.Id, _quarantineRoot, ct);
            // A track in an archived or marked session is excluded for the rest of this call
            // instead of ending it.
            if (_isArchivedSession(Path.GetFileName(directory)) || IsTargetMarked(directory))
            {
                exclude.Add(track.Id);
                continue;
            }

            // _items is shared queue state, so the duplicate check runs under _lock. A match
            // returns without recording any attempt.
            lock (_lock)
            {
                // Nie dodawaj, jeśli numer Spotify jest już w bieżącej kolejce.
                if (!string.IsNullOrEmpty(track.SpotifyId) &&
                    _items.Any(i => string.Equals(i.Track.SpotifyId, track.SpotifyId, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }
            }

            // Utwórz PlaylistTrack z bieżących metadanych utworu.
            var durationMs = track.DurationMs ?? 0;
            // A missing duration becomes 0 ms and a missing artist becomes a single empty name.
            var playlistTrack = new PlaylistTrack(
                track.Title,
                [track.Artist ?? ""],
                TimeSpan.FromMilliseconds(durationMs),
                track.SpotifyId ?? "", "", "");

            LogKey("msg.log.process_one_wishlist_candidate.01", null, ("search_query", playlistTrack.SearchQuery));

            // The counter is read before the search so a rise during the search can be detected.
            var spikeBefore = _telemetry.LocalSocketShortages;
            var attempt = await soulseek.FindWishlistCandidatesAsync(playlistTrack, ct);
            // With no candidates, the reason is "quality_rule" when something matched and
            // "duration_mismatch" otherwise. Example: the counter is 3 before and 5 after, and
            // nothing matched, so the call returns without recording.
            if (attempt.Candidates.Count == 0)
            {
                // Skok lokalnych braków gniazd w tym oknie to nie twarda odmowa — nie zapisuj próby.
                if (!attempt.HadMatchingCandidate && _telemetry.LocalSocketShortages > spikeBefore)
                    return;
                await TrackAcceptanceService.RecordAttemptAsync(
                    db, src.Id, attempt.HadMatchingCandidate ? "quality_rule" : "duration_mismatch", false, ct, "wishlist_eval", "wishlist");
                return;
            }

            // The first candidate is taken as best; the ordering comes from the search service.
            var best = attempt.Candidates[0];
            // Archiving is checked again after the awaited search, before the folder is created.
            if (_isArchivedSession(Path.GetFileName(directory)))
            {
                LogKey("msg.log.process_one_wishlist_candidate.02", null, ("file_name", Path.GetFileName(directory)), ("search_query", playlistTrack.SearchQuery));
                return;
            }
            Directory.CreateDirectory(directory);

            // The extension comes from the remote file name and the base name from artist and
            // title, so a remote ".flac" gives baseName + ".flac".
            var extension = Path.GetExtension(best.File.Filename);
            var baseName = DownloaderPaths.TrackBaseName(track.Artist ?? "", track.Title);
            var filePath = Path.Combine(directory, baseName + extension);

            if (File.Exists(filePath))
            {
                // This refusal is recorded against the wish-list entry (src.Id), not a source.
                await TrackAcceptanceService.RecordAttemptAsync(
                    db, src.Id, "already_materialized", false, ct, "wishlist_eval", "wishlist");
                return;
            }

            // The source location is stored as JSON with the remote user and path.
            var location = JsonSerializer.Serialize(new { user = best.Username, path = best.File.Filename });
            var source = await TrackPersistenceService.EnsureSourceAsync(
                db, track.Id, "soulseek", location, best.Query, ct,
                (id, m) => LogKey("msg.log.process_one_wishlist_candidate.03", null, ("source_id", id), ("detail", m)));

            // Snapshot — pre-existing pliku
            var fileExisted = File.Exists(filePath);

            // The id passed here is "w" followed by 32 hex digits from a new Guid.
            _review.BeginDownload(directory, baseName, Path.GetFileName(filePath),
                "w" + Guid.NewGuid().ToString("N"));
            try
            {
                await soulseek.DownloadAsync(best, filePath, ct);
            }
            catch (Exception dl)
            {
                // Classify returns a cause only for disk write errors; null means any other
                // failure.
                var wishlistCause = DiskWriteErrors.Classify(dl);
                // A partial file is removed only when it was absent before and the error is not a
                // file-already-exists error.
                if (!fileExisted && !IsFileAlreadyExists(dl) && File.Exists(filePath))
                    AudioRemoval.RemoveTemporary(filePath, "niedokończone pobranie po błędzie");

                // A disk error pauses the engine and records no attempt. Other errors are recorded
                // against the source, with the exception message as the reason.
                if (wishlistCause is { } wl)
                {
                    LogKey("msg.log.err.process_one_wishlist_candidate.01", null, ("search_query", playlistTrack.SearchQuery), ("detail", dl.Message));
                    PauseForDisk(null, wl, directory, "cykl listy życzeń", dl);
                    return;
                }

                await TrackAcceptanceService.RecordAttemptAsync(
                    db, source.Id, dl.Message, false, ct, "transfer_failed", "wishlist");
                LogKey("msg.log.err.process_one_wishlist_candidate.02", null, ("search_query", playlistTrack.SearchQuery), ("username", best.Username), ("detail", dl.Message));
                return;
            }

            // The source state and path are saved before the attempt is recorded and the source
            // accepted.
            _review.WriteMirror(directory, baseName);
            source.State = "materialized";
            source.FilePath = filePath;
            await db.SaveChangesAsync(ct);
            await TrackAcceptanceService.RecordAttemptAsync(
                db, source.Id, "downloaded", true, ct, "downloaded", "wishlist");
            await TrackAcceptanceService.SetAcceptedSourceAsync(db, track.Id, source.Id, ct);

            // Zapisz hash zawartości pobranego pliku przy utworze.
            await using (var fs = File.OpenRead(filePath))
            {
                // The hash covers the downloaded bytes as read back from disk.
                var hash = await System.Security.Cryptography.SHA256.HashDataAsync(fs, ct);
                await TrackPersistenceService.SetContentHashAsync(db, track.Id, hash, ct);
            }

            LogKey("msg.log.process_one_wishlist_candidate.04", null, ("search_query", playlistTrack.SearchQuery), ("username", best.Username));
            return;
        }
    }

    /// <summary>
    /// Scala oryginały z pulą sesji i zwraca utwory puli obecne w bieżącym snapshocie;
    /// null, gdy sesja nie pochodzi ze Spotify, puli brak lub scalenie się nie powiodło.
    /// </summary>
    private async Task<List<PlaylistTrack>?> TryMergeSeededPoolAsync(
        PlaylistSnapshot snapshot,
        string directory,
        List<PlaylistTrack> originals,
        CancellationToken ct)
    {
        try
        {
            await using var db = NewDb();
            var seeded = await PoolSeeder.SeedOrMergeAsync(db, directory, originals, ct: ct);
            // A session that is not from Spotify returns null without reading any pool.
            if (seeded.Outcome == PoolSeeder.MergeOutcome.NotSpotifySession)
                return null;

            // Pools are keyed by the folder key, so the same key is used for the lookup.
            var pools = PoolReader.LoadSeededPools(db, PoolSeeder.FolderKeyOf(directory));
            var pool = pools.GetValueOrDefault(PoolSeeder.FolderKeyOf(directory));

            // The first original supplies the playlist name and URL; an empty list gives empty
            // strings.
            var first = originals.FirstOrDefault();
            if (pool is null)
                return null;

            // The pool is filtered to tracks on the current snapshot, then turned into queue
            // tracks using the originals.
            return pool.OnCurrentPlaylist(snapshot).ToQueueTracks(
                originals, first?.SourcePlaylistName ?? "", first?.SourcePlaylistUrl ?? "");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Pula żyje na dysku — niepowodzenie nie może zatrzymać pobierania
            // z istniejącego snapshotu.
            Console.WriteLine($"pool merge failed for session {Path.GetFileName(directory)}: {ex.GetType().Name}");
            // Only the exception type is logged, and null lets downloading go on from the existing
            // snapshot.
            return null;
        }
    }
}
