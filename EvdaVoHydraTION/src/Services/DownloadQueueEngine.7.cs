/*
 * Left out of the build. Two engine members from another generation of the code, moved here
 * unchanged from DownloadQueueEngine.Loop.cs: ClearRepairOpenAsync (repair-run bookkeeping through
 * a rebuild store) and TracksFromPoolAsync (tracks rebuilt from the session database, with
 * deferred pool changes). The built engine does the same work through ClearPoolRepairFlagAsync
 * (DownloadQueueEngine.PoolHold.cs) and TryMergeSeededPoolAsync (DownloadQueueEngine.Wishlist.cs).
 */
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Services;

public sealed partial class DownloadQueueEngine : IAsyncDisposable
{
    /// <summary>
    /// Marks the track as completed in the current repair run. Any failure is only logged, because
    /// callers do not await this task.
    /// </summary>
    private async Task ClearRepairOpenAsync(string sessionDirectory, PlaylistTrack track)
    {
        if (string.IsNullOrEmpty(track.SpotifyId))
        {
            return;
        }

        try
        {
            await using var db = _rebuild.Open(sessionDirectory);
            int cleared = await PlaylistRepairRunStore.CompleteTrackAsync(
                db.Value,
                _spotify.RunId,
                _spotify.ManifestId,
                track.SpotifyId);
            if (cleared > 0)
                Logger.Log(UiText.Format("msg.log.repair.cleared", ("title", UiText.Suspicious(track.Title)),
                    ("spotify_id", track.SpotifyId)));
        }
        catch (Exception ex)
        {
            Logger.Log(UiText.Format("msg.log.repair.failed", ("error", ex.Message)));
        }
    }

    /// <summary>
    /// Uses the caller's tracks when there are any, otherwise rebuilds them from the session
    /// database. Then it applies deferred pool changes for the directory.
    /// </summary>
    private async Task<List<PlaylistTrack>> TracksFromPoolAsync(
        string directory,
        PlaylistSnapshot snapshot,
        List<PlaylistTrack>? originals,
        CancellationToken ct = default)
    {
        List<PlaylistTrack> tracks;

        if (originals is { Count: > 0 })
        {
            tracks = originals;
        }
        else
        {
            await using var db = _rebuild.Open(directory);
            tracks = await _rebuild.BuildTracksAsync(
                db.Value,
                snapshot,
                (!string.IsNullOrWhiteSpace(snapshot.SourceId) && !string.IsNullOrWhiteSpace(snapshot.SourceName))
                    ? [new PlaylistReferencePair(snapshot.SourceId, snapshot.SourceName)]
                    : [],
                ct);
        }

        lock (_lock)
        {
            var hold = _deferrals.GetValueOrDefault(directory);
            if (hold?.Removals.Count > 0 || hold?.Inserts.Count > 0)
            {
                // On a change the directory loses its cleaned mark and the main loop is woken to
                // process the new queue.
                if (ApplyPoolChangesLocked(directory, hold))
                {
                    _cleanedDirectories.Remove(directory);
                    _wake.Release();
                }

                if (hold.Busy.Count > 0 && ReferenceEquals(_deferrals.GetValueOrDefault(directory), hold))
                {
                    _deferrals.Remove(directory);
                }
            }
        }
        return tracks;
    }
}
