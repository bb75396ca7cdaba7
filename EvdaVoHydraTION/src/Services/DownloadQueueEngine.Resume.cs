/*
 * Rebuilds the in-memory download queue from the database's queue_entries rows after a restart.
 * ResumeQueueEntries groups resumable rows by session and claims each row with a conditional
 * UPDATE. For each claimed row it removes partial and stale attempt files and either queues an
 * Item or deletes the row. Rows whose heartbeat is still fresh are handed to ScheduleResumeRetry.
 * TakeDueResumeRetry later returns their ids once, to be passed back as `only`. All shared state
 * (_sessions, _items, _resumeRetry) is touched under _lock.
 */
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Models;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Soulseek;

namespace EvdaVo.HydraTION.Services;

public sealed partial class DownloadQueueEngine : IAsyncDisposable {

    #region Private methods

    // Wznawia pozycje kolejki z bazy po restarcie.
    private void ResumeQueueEntries(HashSet<long>? only = null) {
        try {
            using var c = NewDb();
            // A heartbeat older than 60 seconds counts as abandoned; the same cutoff guards the
            // claim UPDATE below.
            var threshold = DateTimeOffset.UtcNow.AddSeconds(-60);
            var rows = c.QueueEntries.ToList();
            if (only == null) {
                // Fresh heartbeats are never null here, which is why ScheduleResumeRetry can read
                // HeartbeatUtc!.Value. In `only` mode no retry is scheduled, so ids that are still
                // fresh are simply passed over.
                ScheduleResumeRetry(rows.Where(e => e.HeartbeatUtc >= threshold).ToList());
            } else {
                rows = rows.Where(e => only.Contains(e.Id)).ToList();
            }
            // Null heartbeat means the row was never claimed. The ordering makes each session's
            // items enter _items in queue position order.
            var live = rows.Where(e => e.HeartbeatUtc == null || e.HeartbeatUtc < threshold)
                .OrderBy(e => e.SessionId).ThenBy(e => e.Position).ToList();
            if (live.Count == 0) return;
            foreach (var group in live.GroupBy(e => e.SessionId)) {
                var dir = c.DownloadSessions.FirstOrDefault(s => s.Id == group.Key)?.SessionDirectory;
                // Without a session row or readable session info, the whole group is skipped and
                // its rows stay in the database.
                if (dir == null) {
                    LogKey("msg.log.resume_queue_entries.01", null,
                        ("key", group.Key), ("count", group.Count()));
                    continue;
                }
                var info = SessionInfo.Read(dir);
                if (info == null) {
                    LogKey("msg.log.resume_queue_entries.02", null,
                        ("directory", dir), ("count", group.Count()));
                    continue;
                }
                SessionContext ctx;
                bool hasReview;
                lock (_lock) {
                    // Contexts are keyed by directory, so an already loaded session is reused
                    // rather than built again.
                    if (!_sessions.TryGetValue(dir, out ctx!)) {
                        ctx = new SessionContext { Directory = dir, Name = Path.GetFileName(dir),
                            Filter = info.ToFilter(), Index = new DownloadIndexService(Path.Combine(dir, "index.csv")),
                            Rejected = new RejectedSourcesStore(dir), Info = info, DbSessionId = group.Key };
                        _sessions[dir] = ctx;
                    }
                }
                // A migration failure skips only this session's group.
                try { hasReview = _review.EnsureMigrated(dir); }
                catch (Exception ex) {
                    LogKey("msg.log.resume_queue_entries.07", null, ("detail", ex.Message));
                    continue;
                }
                // Read once per session and shared by every entry's confirmation check.
                var downloaded = ctx.Index.ReadDownloaded();
                foreach (var e in group) {
                    // Without review state, any existing file for the track leaves the entry
                    // unclaimed and in the database.
                    if (!hasReview && FindFilesForTrack(dir,
                        DownloaderPaths.TrackBaseName(e.Artist ?? "", e.Title)) is not (null, null, null)) {
                        LogKey("msg.log.err.resume_queue_entries.02", null,
                            ("artist", e.Artist), ("title", e.Title));
                        continue;
                    }
                    var safe = DownloaderPaths.TrackBaseName(e.Artist ?? "", e.Title);
                    // Only in retry mode: a row that duplicates a queued item is dropped.
                    if (only != null && IsInQueue(ctx, e.SpotifyId, safe)) {
                        c.Database.ExecuteSqlInterpolated($"DELETE FROM queue_entries WHERE id = {e.Id}");
                        continue;
                    }
                    var now = DateTimeOffset.UtcNow;
                    // Zero affected rows means another run claimed the row since it was read, with
                    // a heartbeat still inside the window.
                    if (c.Database.ExecuteSqlInterpolated(
                        $"UPDATE queue_entries SET claimed_by = {_claimedBy}, heartbeat_utc = {now} WHERE id = {e.Id} AND (claimed_by IS NULL OR heartbeat_utc < {threshold})") == 0) {
                        LogKey("msg.log.resume_queue_entries.03", null, ("id", e.Id));
                        continue;
                    }
                    foreach (var part in SessionReview.PartFilesOf(dir, safe))
                        AudioRemoval.RemoveTemporary(part, "niedokończone pobranie zamiennika po restarcie");
                    var attempt = SessionReview.AttemptKey(e.AddedAtUtc, safe);
                    var confirms = SessionReview.ConfirmsAttempt(downloaded, dir, safe, e.SpotifyId, e.Artist, e.Title, e.AddedAtUtc);
                    foreach (var path in _review.AttemptFiles(dir, safe, attempt)) {
                        // A file is kept only if it is non-empty and either confirms this attempt
                        // or lies in the alternative directory.
                        if ((confirms(path) || SessionReview.IsInAlternativeDirectory(path)) && new FileInfo(path).Length > 0)
                            continue;
                        var removal = _audio.Remove(Path.GetFileName(dir), path, RemovalKind.StaleByPattern);
                        // A missing file needs no log; every other outcome is reported.
                        if (removal.Result == RemovalResult.SkippedLocked)
                            LogKey("msg.log.resume_queue_entries.04", null,
                                ("file_name", Path.GetFileName(path)));
                        else if (removal.Result == RemovalResult.Failed)
                            LogKey("msg.log.err.resume_queue_entries.01", null,
                                ("path", path), ("detail", removal.Detail));
                        else if (removal.Result != RemovalResult.Missing)
                            LogKey("msg.log.resume_queue_entries.05", null,
                                ("file_name", Path.GetFileName(path)));
                    }
                    _review.ForgetRemovedAttempt(dir, safe, attempt);
                    var current = _review.CurrentFile(dir, safe);
                    // The track file is present again, so a sidecar that marks it gone has that
                    // state cleared.
                    if (current != null && confirms(current)) {
                        var metaPath = TrackMetadata.SidecarPath(dir, safe);
                        var cover = TrackMetadata.Read(metaPath);
                        if (cover != null && cover.IsFileGone)
                            (cover with { FileState = null }).Write(metaPath);
                    }
                    var track = new PlaylistTrack(e.Title,
                        new[] { e.Artist ?? "" }, TimeSpan.FromMilliseconds(e.DurationMs ?? 0),
                        e.SpotifyId ?? "", e.SourcePlaylistName ?? "", e.SourcePlaylistUrl ?? "");
                    var (existing, existingAlt, existingExtra) = FindFilesForTrack(dir, safe);
                    string? replaces = null;
                    // With no main file and no plannable replacement, nothing is left to download,
                    // so the row is deleted.
                    if (existing == null && !TryPlanReplacement(dir, track, safe, existingAlt, existingExtra, out replaces)) {
                        c.Database.ExecuteSqlInterpolated($"DELETE FROM queue_entries WHERE id = {e.Id}");
                        continue;
                    }
                    var item = new Item {
                        Id = Guid.NewGuid().ToString("N").Substring(0, 10), Session = ctx, Track = track,
                        SafeFileName = safe, AddedAtUtc = e.AddedAtUtc, QueueEntryId = e.Id,
                        ReplacesPrefix = replaces, Restoring = IsFileGone(dir, safe)
                    };
                    lock (_lock) _items.Add(item);
                    ClearPoolRepairFlagAsync(track, ctx.Directory);
                    LogKey("msg.log.resume_queue_entries.06", null,
                        ("artist", e.Artist), ("title", e.Title), ("name", ctx.Name));
                }
            }
        } catch (Exception ex) { LogKey("msg.log.resume_queue_entries.07", null, ("detail", ex.Message)); }
    }

    private void ScheduleResumeRetry(List<QueueEntry> skipped) {
        if (skipped.Count == 0) return;
        var delay = TimeSpan.FromSeconds(65);
        // Example: the newest heartbeat is 10 s ago, so due is now+55 s and soon is now+65 s; due
        // wins. That is 5 s after the heartbeat passes the 60 s cutoff.
        var due = skipped.Max(e => e.HeartbeatUtc!.Value) + delay;
        var soon = DateTimeOffset.UtcNow + delay;
        // This replaces any pending retry, and its ids are not merged.
        lock (_lock) _resumeRetry = (due < soon ? due : soon, skipped.Select(e => e.Id).ToHashSet());
    }

    #endregion

    #region Queue entry metoda

    private bool IsInQueue(SessionContext session, string? spotifyId, string safe) {
        // With no Spotify id, only the file name matches. Otherwise a matching id or a matching
        // file name is enough.
        lock (_lock) return _items.Any(i => i.Kind == QueueKind.Download && i.Session == session &&
            (string.IsNullOrEmpty(spotifyId) ? SameFileName(i.SafeFileName, safe) :
                i.Track.SpotifyId == spotifyId || SameFileName(i.SafeFileName, safe)));
    }

    /// <summary>
    /// Null when no retry is pending.
    /// </summary>
    internal DateTimeOffset? ResumeRetryAt { get { lock (_lock) return _resumeRetry?.At; } }

    /// <summary>
    /// Does nothing when no retry is pending; otherwise it keeps the ids and makes them due at
    /// once.
    /// </summary>
    internal void ResumeRetryNow() { lock (_lock) if (_resumeRetry is { } r) _resumeRetry = (DateTimeOffset.UtcNow, r.Ids); }

    private HashSet<long>? TakeDueResumeRetry() {
        lock (_lock) {
            // Returns null until due; once due, the ids are handed out a single time and the slot
            // is cleared.
            if (_resumeRetry is not ({ } due, _) r || DateTimeOffset.UtcNow < due) return null;
            _resumeRetry = null;
            return r.Ids;
        }
    }

    #endregion
}
