/*
 * Queue management for the download engine: turns a playlist request into per-track download items
 * under one session folder, adds tag-update jobs, records disk-write pauses, and lets callers
 * reorder, cancel, remove and count items. Shared state (_items, _sessions, _pause, _targetMarks,
 * _volumeKeyCache, _diskFailureStreak) is read and changed only under _lock, while playlist
 * loading, database calls and token cancellation run outside it. EnqueuePlaylistAsync writes the
 * session file and snapshot first, then binds a session context and runs every track through a
 * fixed chain of skip checks before appending an Item. Disk failures add recovery marks and pause
 * the queue; a successful write clears the marks for its folder and volume, and an empty queue
 * drops the rest. Mutating methods call Changed() after the lock is released.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Soulseek;
using TagLibFile = TagLib.File;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Models;
using static EvdaVo.HydraTION.I18n.ConsoleText;

namespace EvdaVo.HydraTION.Services;

public sealed partial class DownloadQueueEngine : IAsyncDisposable
{
    // ===================== Queue management =====================

    public async Task<EnqueueResult> EnqueuePlaylistAsync(DownloadRequest request, CancellationToken ct = default)
    {
        List<PlaylistTrack> tracks;
        // Caller-supplied tracks are copied with ToList, so later changes to the caller's sequence
        // cannot affect the loop; otherwise the playlist is loaded through _playlistLoader.
        if (request.Tracks is not null)
        {
            tracks = request.Tracks.ToList();
        }
        else
        {
            LogKey("msg.log.enqueue_playlist.01", null);
            tracks = await _playlistLoader(request.PlaylistIdOrUrl, ct);
        }
        LogKey("msg.log.enqueue_playlist.02", null, ("count", tracks.Count));

        // The name falls back from the request, to the first track's playlist name, to the literal
        // "playlist"; with an empty track list only the request value or the literal can apply.
        var name = request.SessionName
                   ?? tracks.FirstOrDefault()?.SourcePlaylistName
                   ?? "playlist";
        // The default folder is the local date plus the safe name under _quarantineRoot, so
        // enqueuing the same playlist again on the same day reuses its folder and session context,
        // while another day starts a new one.
        var directory = request.SessionDirectory ?? Path.Combine(_quarantineRoot, $"{DateTime.Now:yyyy-MM-dd}_{DownloaderPaths.SafeFileName(name)}");
        // Archived sessions are refused by folder name before anything is written, so an archived
        // folder never gets a new session file.
        if (_isArchivedSession(Path.GetFileName(directory)))
        {
            throw new SessionArchivedException(Path.GetFileName(directory));
        }
        // Engine-wide parallelism is clamped to 1..8: a request of 0 becomes 1 and a request of 12
        // becomes 8. The latest enqueue sets it.
        Parallelism = Math.Clamp(request.Parallelism, 1, 8);

        // Default kreacje come from a non-empty request list; otherwise they come from the session
        // file already in the folder. That file is read here, before info.Write overwrites it, and
        // the value is empty if there is none.
        var info = new SessionInfo(request.PlaylistIdOrUrl,
            tracks.FirstOrDefault()?.SourcePlaylistName ?? name,
            tracks.FirstOrDefault()?.SourcePlaylistUrl ?? "", DateTimeOffset.UtcNow, null, false,
            tracks.Count, request.Filter.PreferPhrasesText, request.Filter.RejectPhrasesText,
            request.Filter.PreferQualityText, request.Filter.RejectQualityText, Parallelism,
            request.DefaultKreacje is { Count: > 0 } kreacje ? kreacje.ToList() : SessionInfo.Read(directory)?.DefaultKreacje ?? []);
        info.Write(directory);
        // The snapshot and pool lookup run only for a loaded playlist; a non-null result from
        // TryMergeSeededPoolAsync replaces the loaded list.
        if (request.Tracks is null)
        {
            var snapshot = PlaylistSnapshot.FromTracks(tracks);
            snapshot.Write(directory);
            var poolTracks = await TryMergeSeededPoolAsync(snapshot, directory, tracks, ct);
            if (poolTracks is not null) tracks = poolTracks;
        }
        await TrackNumbers.TryEnsureFolderAsync(_databasePath, directory);

        SessionContext session;
        // One context per folder, so repeated enqueues share its index, rejected-sources store and
        // counters. An existing context takes the new filter and info but keeps the database
        // session id it already had (??=).
        lock (_lock)
        {
            if (!_sessions.TryGetValue(directory, out session!))
            {
                session = new SessionContext
                {
                    Directory = directory,
                    Name = Path.GetFileName(directory),
                    Filter = request.Filter,
                    Index = new DownloadIndexService(Path.Combine(directory, "index.csv")),
                    Rejected = new RejectedSourcesStore(directory),
                    Info = info,
                    DbSessionId = request.DbSessionId,
                };
                _sessions[directory] = session;
            }
            else
            {
                session.Filter = request.Filter;
                session.Info = info;
                session.DbSessionId ??= request.DbSessionId;
            }
        }

        LogKey("msg.log.enqueue_playlist.03", null, ("directory", directory));
        _review.Sync(directory);
        // The downloaded index is read once before the loop, so items added in this call are not
        // seen through it; the in-memory duplicate check covers them.
        var downloaded = session.Index.ReadDownloaded();
        var added = 0;
        var skipped = 0;
        // Tracks already held by the search pool of this session (keys of active pool states).
        long? stateSessionId = null;
        HashSet<string> stateKeys = [];
        // A swallowable write error leaves stateSessionId null and stateKeys empty, so the pool
        // check below is skipped for every track; any other exception propagates and the enqueue
        // fails.
        try
        {
            using var stateDb = NewDb();
            var sessionRow = await PoolTransferStates.PoolSessionIdAsync(stateDb, directory, ct);
            stateSessionId = sessionRow;
            if (sessionRow.HasValue) stateKeys = await PoolTransferStates.ActiveKeysAsync(stateDb, sessionRow.Value, ct);
        }
        catch (Exception ex) when (PoolRounds.IsSwallowableWriteError(ex))
        {
            LogKey("msg.log.enqueue_playlist.04", null, ("error_type", ex.GetType().Name));
        }

        // With request.Only set, only matching tracks are considered, and the returned total
        // counts just those.
        foreach (var track in request.Only is null ? tracks : tracks.Where(request.Only).ToList())
        {
            var safe = DownloaderPaths.TrackBaseName(track.PrimaryArtist, track.Title);
            // The three lookups drive the skip chain below: a final file alone skips the track,
            // and a bad or upgrade file leads to a replacement plan.
            var (finalFile, badFile, upgradeFile) = FindFilesForTrack(directory, safe);

            // Single-flight: one unfinished item per track in a session. The key is the Spotify id;
            // a track without one falls back to the artist + title file name.
            bool dupe;
            // Example: two tracks without an id whose base names differ only in letter case count
            // as one track. A track with an id never matches a queued item without one.
            lock (_lock)
            {
                bool noId = string.IsNullOrEmpty(track.SpotifyId);
                dupe = _items.Any(i => i.Session == session && !i.State.IsFinal()
                    && (noId
                        ? string.IsNullOrEmpty(i.Track.SpotifyId)
                          && string.Equals(i.SafeFileName, safe, StringComparison.OrdinalIgnoreCase)
                        : i.Track.SpotifyId == track.SpotifyId));
            }
            // Duplicates count as skipped, so session.Total still grows by every considered track.
            if (dupe) { skipped++; continue; }

            // A sidecar that reports the file as gone is skipped unless the track is searched again on request.
            if (!(request.SearchAgain && request.Only is not null)
                && TrackMetadata.Read(TrackMetadata.SidecarPath(directory, safe)) is { IsFileGone: true })
            {
                skipped++;
                LogKey("msg.log.enqueue_playlist.phantom", null, ("primary_artist", track.PrimaryArtist), ("title", track.Title));
                continue;
            }
            // Skip already-downloaded tracks for a new download.
            if (finalFile is not null && badFile is null && upgradeFile is null)
            { skipped++; LogKey("msg.log.enqueue_playlist.05", null, ("primary_artist", track.PrimaryArtist), ("title", track.Title)); continue; }
            // The download index is consulted only when no file of any kind exists; SearchAgain
            // combined with an Only filter bypasses it, as it does the gone-file check.
            if (finalFile is null && badFile is null && upgradeFile is null)
            {
                if (!(request.SearchAgain && request.Only is not null)
                    && downloaded.IsDownloaded(track.SpotifyId, track.PrimaryArtist, track.Title))
                {
                    skipped++; LogKey("msg.log.enqueue_playlist.06", null, ("primary_artist", track.PrimaryArtist), ("title", track.Title)); continue;
                }
            }
            // A final file on disk is never queued again.
            if (finalFile is not null) { skipped++; LogKey("msg.log.enqueue_playlist.07", null, ("primary_artist", track.PrimaryArtist), ("title", track.Title)); continue; }

            // A failed plan skips silently; the prefix it returns becomes the item's
            // ReplacesPrefix.
            if (!TryPlanReplacement(directory, track, safe, badFile, upgradeFile, out var replaces)) { skipped++; continue; }
            // Scope "missing" queues only tracks with nothing on disk; replacements are left out.
            if (request.Scope == "missing" && (badFile is not null || upgradeFile is not null))
            { skipped++; LogKey("msg.log.enqueue_playlist.08", null, ("primary_artist", track.PrimaryArtist), ("title", track.Title)); continue; }

            // A track the search pool is still working on is left to the pool, unless all candidates
            // are requested explicitly; then its pool state is reset.
            if (stateSessionId is long rowId && stateKeys.Contains(RoundKey.Of(track.Title, track.PrimaryArtist)))
            {
                // Only scope "all-candidates" gets past a pool-held track; it first resets the
                // pool state and clears the alias's transfer-failed flag.
                if (request.Scope != "all-candidates")
                {
                    skipped++; LogKey("msg.log.enqueue_playlist.09", null, ("primary_artist", track.PrimaryArtist), ("title", track.Title)); continue;
                }
                // A failed reset is logged and the track is still queued, so the pool state may
                // stay active next to the new item.
                try
                {
                    using var resetDb = NewDb();
                    await PoolTransferStates.ResetAsync(resetDb, rowId, track.Title, track.PrimaryArtist, ct);
                    if (await PoolAliases.LoadForEngineAsync(resetDb, session.Directory, track.Title, track.PrimaryArtist, ct) is { } aliasRow)
                        await PoolAliases.ClearTransferFailedAsync(resetDb, aliasRow.EntryId, ct);
                }
                catch (Exception ex) when (PoolRounds.IsSwallowableWriteError(ex))
                {
                    LogKey("msg.log.err.enqueue_playlist.01", null, ("primary_artist", track.PrimaryArtist), ("title", track.Title), ("error_type", ex.GetType().Name));
                }
            }

            // Id is the first 10 hex characters of a new Guid. Restoring is set when the file is
            // already reported gone.
            var item = new Item
            {
                Id = Guid.NewGuid().ToString("N")[..10],
                Session = session,
                Track = track,
                SafeFileName = safe,
                Restoring = IsFileGone(directory, safe),
                ReplacesPrefix = replaces,
            };
            int index;
            // The index is the item's list position at append time and is used as its persisted
            // queue position.
            lock (_lock) { _items.Add(item); index = _items.Count - 1; }
            added++;
            ClearPoolRepairFlagAsync(track, session.Directory);
            // Entries are persisted only for sessions bound to a database session id.
            if (session.DbSessionId is { } liveSessionId)
            {
                await PersistQueueEntryAsync(item, liveSessionId, index, ct);
            }

        }

        // Example: 10 considered tracks with 7 added and 3 skipped raise Total by 10 and Skipped
        // by 3.
        lock (_lock) { session.Total += added + skipped; session.Skipped += skipped; }
        LogKey("msg.log.enqueue_playlist.10", null, ("added", added), ("skipped", skipped));
        Changed();
        // The last value is the full track count without a filter, else added plus skipped; an
        // Only filter matching 2 of 50 tracks gives 2.
        return new(directory, added, skipped, request.Only is null ? tracks.Count : added + skipped);
    }

    /// <summary>
    /// Builds a context for a folder that has no live session, as metadata jobs need. It uses the
    /// default filter and the folder's session file, or a placeholder with parallelism 3.
    /// EnqueueMetadata calls it while holding _lock, which works because the lock statement lets
    /// the owning thread enter again.
    /// </summary>
    private SessionContext SessionFor(string directory)
    {
        lock (_lock)
        {
            if (!_sessions.TryGetValue(directory, out var session))
            {
                session = new SessionContext
                {
                    Directory = directory,
                    Name = Path.GetFileName(directory),
                    Filter = QualityFilter.Default,
                    Index = new DownloadIndexService(Path.Combine(directory, "index.csv")),
                    Rejected = new RejectedSourcesStore(directory),
                    Info = SessionInfo.Read(directory) ?? new SessionInfo("", Path.GetFileName(directory), "", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, false, 0, "", "", "", "", 3),
                };
                _sessions[directory] = session;
            }

            return session;
        }
    }

    /// <summary>Adds metadata jobs to the queue (payload at the tail). Idempotent per path.</summary>
    public int EnqueueMetadata(IEnumerable<MetadataJob> jobs)
    {
        // The whole batch runs under one lock and each added item is visible to the next check, so
        // two jobs for the same path in one batch add a single item.
        var added = 0;
        lock (_lock)
        {
            foreach (var job in jobs)
            {
                // Idempotently: one unfinished payload per file in the queue.
                if (_items.Any(i => i.Kind == QueueKind.Metadata && !i.State.IsFinal() &&
                                    i.Job?.FilePath == job.FilePath)) continue;
                var session = SessionFor(job.SessionDirectory);
                _items.Add(new Item
                {
                    Id = Guid.NewGuid().ToString("N")[..10],
                    Kind = QueueKind.Metadata,
                    Job = job,
                    Session = session,
                    Track = job.Track,
                    SafeFileName = DownloaderPaths.TrackBaseName(job.Track.PrimaryArtist, job.Track.Title),
                    FileName = Path.GetFileName(job.FilePath),
                    Metadata = MetadataState.Pending,
                });
                // The finished download of the same file shows its metadata as pending too.
                foreach (var own in _items.Where(i => i.Kind == QueueKind.Download && i.State == QueueState.Downloaded
                    && i.Session == session && i.FileName == Path.GetFileName(job.FilePath)))
                {
                    // A finished download is matched by session and bare file name only, so its
                    // metadata shows Pending from now on.
                    own.Metadata = MetadataState.Pending;
                }
                added++;
            }
        }
        // The metadata worker is woken only when something was added; a batch of repeats changes
        // nothing.
        if (added > 0)
        {
            LogKey("msg.log.enqueue_metadata.01", null, ("added", added));
            _metadataWake.Release();
            Changed();
        }
        return added;
    }

    public QueuePauseState? PauseState()
    {
        lock (_lock)
        {
            // The reported streak is one less than the counter: the first pause reports 0, and a
            // counter of 3 reports 2.
            return _pause is { } p
                ? new(DiskWriteErrors.Code(p.Cause), p.SinceUtc, p.ItemId, p.TargetDirectory, Math.Max(0, _diskFailureStreak - 1))
                : null;
        }
    }

    public bool IsPaused { get { lock (_lock) return _pause is not null; } }
    internal int TargetMarkCount { get { lock (_lock) return _targetMarks.Count; } }

    /// <summary>
    /// Asynchronous in-flight hook invoked at the start of each download attempt. Tests use it
    /// to hold a download in Downloading while triggering a settle round. Null in production.
    /// </summary>
    internal Func<Task>? DownloadStartHook { get; set; }

    /// <summary>
    /// Hook invoked inside the guarded section of OnNotFoundCoreAsync before any settling
    /// branch. Tests use it to reproduce the concurrent Cancel race without timing
    /// dependency. Null in production.
    /// </summary>
    internal Func<Task>? NotFoundSettleHookForTest { get; set; }

    /// <summary>
    /// Invoked after a failed round is applied (or skipped because its pending state is final).
    /// Tests use it instead of sleep. Null in production.
    /// </summary>
    internal Action? FailedRoundSettledForTest { get; set; }
    internal bool HasWorkInFlightForTest => !_inFlight.IsEmpty;

    /// <summary>
    /// Resume after the disk queue is paused. Clears the pause; target marks are dropped when
    /// no download is left in the queue.
    /// </summary>
    public bool Resume()
    {
        lock (_lock)
        {
            if (_pause is null) return false;
            _pause = null;
            ClearMarksIfQueueEmptyLocked();
        }
        LogKey("msg.log.err.resume.01", null);
        Changed();
        return true;
    }

    /// <summary>
    /// Pause key = disk recovery scope. No space marks the whole volume; denied writes mark the directory.
    /// </summary>
    private string MarkFor(DiskPauseCause cause, string directory)
    {
        // A mark is "dir:" plus the full path for denied writes, or "vol:" plus the volume key for
        // no space. Keys are cached per full path, and callers hold _lock, which guards the cache.
        var full = Path.GetFullPath(directory);
        if (cause == DiskPauseCause.WriteDenied) return "dir:" + full;
        if (!_volumeKeyCache.TryGetValue(full, out var key)) _volumeKeyCache[full] = key = _volumeKeyOf(full);
        return "vol:" + key;
    }

    private bool IsTargetMarkedLocked(string directory)
    {
        // The cause behind a mark is unknown here, so both the volume scope and the folder scope
        // are checked.
        if (_targetMarks.Count == 0) return false;
        return _targetMarks.Contains(MarkFor(DiskPauseCause.NoSpace, directory))
            || _targetMarks.Contains(MarkFor(DiskPauseCause.WriteDenied, directory));
    }

    private bool IsTargetMarked(string directory)
    {
        lock (_lock) return IsTargetMarkedLocked(directory);
    }

    private void OnAudioWrittenLocked(string directory)
    {
        // Any successful audio write ends the failure streak and clears the marks for this folder
        // and its volume. The cache is emptied once no mark remains.
        _diskFailureStreak = 0;
        if (_targetMarks.Count == 0) return;
        _targetMarks.Remove(MarkFor(DiskPauseCause.NoSpace, directory));
        _targetMarks.Remove(MarkFor(DiskPauseCause.WriteDenied, directory));
        if (_targetMarks.Count == 0) _volumeKeyCache.Clear();
    }

    /// <summary>Marks never leak past an empty, unpaused queue — otherwise any later unrelated drive
    /// write failure would inherit a stale pause via TargetMarked.</summary>
    private void ClearMarksIfQueueEmptyLocked()
    {
        // Marks are kept while a pause is active or an unfinished download remains.
        if (_targetMarks.Count == 0 || _pause is not null) return;
        if (_items.Any(i => i.Kind == QueueKind.Download && !i.State.IsFinal())) return;
        _targetMarks.Clear();
        _volumeKeyCache.Clear();
    }

    private void ClearPauseLocked()
    {
        _pause = null;
        _targetMarks.Clear();
        _volumeKeyCache.Clear();
        _diskFailureStreak = 0;
    }

    /// <summary>
    /// The first failure creates the pause and raises the streak; failures while already paused
    /// only add marks. The failing item goes back to Pending with a wait cause and text, and its
    /// progress, peer and token are dropped so a later attempt starts fresh.
    /// </summary>
    private void PauseForDisk(Item? item, DiskPauseCause cause, string targetDirectory, string source, Exception error)
    {
        var newPause = false;
        int streak;
        lock (_lock)
        {
            if (_pause is null)
            {
                _pause = new DiskPause(cause, DateTimeOffset.UtcNow, item?.Id, targetDirectory);
                _diskFailureStreak++;
                newPause = true;
            }

            _targetMarks.Add(MarkFor(cause, targetDirectory));
            if (item is not null)
            {
                item.State = QueueState.Pending;
                item.WaitCause = DiskWriteErrors.Code(cause);
                item.SetText(Text(cause == DiskPauseCause.NoSpace ? "msg.queue.wait.no_space" : "msg.queue.wait.write_denied"));
                item.Peer = null;
                item.TransferState = null;
                item.Progress = 0;
                item.Cts?.Dispose();
                item.Cts = null;
            }
            // The streak is read under the lock so the report matches the pause state it
            // describes.
            streak = Math.Max(0, _diskFailureStreak - 1);
        }

        // The log key tells a new pause apart from a write that failed while the queue was already
        // paused.
        var key = newPause ? "msg.log.disk.queue_paused" : "msg.log.err.disk.write_failed_while_paused";
        var args = ConsoleText.Args(
            ("wait", DiskWriteErrors.WaitText(cause).Replace("czeka: ", "")),
            ("source", source));
        var message = ConsoleText.Render(key, args);
        _report(new("DiskWrite", error.Message, item?.Id, new DiskWriteFailure(cause, error, source, newPause, streak),
            message, null, null, key, args));
        Changed();
    }

    private void ClearPauseIfQueueEmptyLocked()
    {
        // Unlike ClearMarksIfQueueEmptyLocked, this also ends the pause and resets the streak, but
        // only when no unfinished download remains.
        if (_pause is null) return;
        if (_items.Any(i => i.Kind == QueueKind.Download && !i.State.IsFinal())) return;
        ClearPauseLocked();
    }

    public IReadOnlyList<QueueItemSnapshot> Snapshot()
    {
        // The snapshot carries each item's current list position, which Move and MoveToTop change.
        lock (_lock) { return _items.Select((i, idx) => new QueueItemSnapshot(i.Id, idx, i.Kind, i.Session.Name, i.Session.Directory,
            i.Track.PrimaryArtist, i.Track.Title, DurationText.Format(i.Track.Duration), i.Track.SpotifyId, i.State, i.Peer, i.Progress, i.TransferState, i.Message, i.AddedAtUtc,
            i.StartedAtUtc, i.FinishedAtUtc, i.FileName, i.ReplacesPrefix, i.Metadata, i.MetadataMessage, i.WaitCause, i.TransferFailedQ, i.MessageKey, i.MessageArgs, i.Restoring)).ToList(); }
    }

    /// <summary>
    /// An empty queue counts as idle. WaitUntilIdleAsync polls every 300 ms, and a cancelled token
    /// throws from Task.Delay.
    /// </summary>
    public bool IsIdle { get { lock (_lock) return _items.All(i => i.State.IsFinal()); } }

    public async Task WaitUntilIdleAsync(CancellationToken ct = default)
    {
        while (!IsIdle) await Task.Delay(300, ct);
    }

    /// <summary>Moves an item to a new position in the queue (clamped to the list bounds).</summary>
    public bool Move(string id, int newPosition)
    {
        lock (_lock)
        {
            var from = _items.FindIndex(i => i.Id == id);
            if (from < 0) return false;
            var item = _items[from];
            _items.RemoveAt(from);
            // The position is clamped after removal: with 5 items, moving one to 99 clamps to 4,
            // the end.
            _items.Insert(Math.Clamp(newPosition, 0, _items.Count), item);
        }
        Changed();
        SyncQueueEntryPositionsAsync();
        return true;
    }

    /// <summary>Moves an item in front of the first pending or waiting item (to the end if there is none).</summary>
    public bool MoveToTop(string id)
    {
        lock (_lock)
        {
            var from = _items.FindIndex(i => i.Id == id);
            if (from < 0) return false;
            // Example: [Downloading A, Pending B, Pending C] with C moved gives firstMovable 1, so
            // C lands before B. With no pending or waiting item, it goes to the end.
            var firstMovable = _items.FindIndex(i => i.State is QueueState.Pending or QueueState.WaitingSlot);
            var item = _items[from];
            _items.RemoveAt(from);
            _items.Insert(Math.Max(0, firstMovable < 0 ? _items.Count : Math.Min(firstMovable, _items.Count)), item);
        }
        Changed();
        SyncQueueEntryPositionsAsync();
        return true;
    }

    /// <summary>Cancels an item by ID. Pending — immediately to Cancelled; active — cancels the CancellationToken.</summary>
    public bool Cancel(string id)
    {
        Item? active;
        lock (_lock)
        {
            var item = _items.FirstOrDefault(i => i.Id == id);
            if (item is null || item.State.IsFinal()) return false;
            // Waiting items finish at once, and the cancelled item may have been the last
            // unfinished download, so the pause is rechecked.
            if (item.State is QueueState.Pending or QueueState.WaitingSlot)
            {
                item.WaitCause = null;
                Finish(item, QueueState.Cancelled, Text("msg.queue.cancelled"));
                ClearPauseIfQueueEmptyLocked();
                return true;
            }
            // Searching or Downloading items only get their token cancelled, outside the lock;
            // their final state is left to the code observing the token.
            active = item; // Searching/Downloading — token outside the lock
        }
        active.Cts?.Cancel();
        return true;
    }

    /// <summary>Removes a finished item from the queue (pending/active — just cancel).</summary>
    public bool Remove(string id)
    {
        lock (_lock)
        {
            var idx = _items.FindIndex(i => i.Id == id);
            // Unfinished items are never removed here; they must be cancelled first.
            if (idx < 0 || !_items[idx].State.IsFinal()) return false;
            _items.RemoveAt(idx);
        }
        Changed();
        return true;
    }

    /// <summary>Clears finished items from the list, except those whose metadata state is kept.</summary>
    public void ClearFinished()
    {
        // Finished items whose metadata is Updated or Failed stay visible.
        lock (_lock) { _items.RemoveAll(i => i.State.IsFinal() && i.Metadata is not (MetadataState.Done or MetadataState.Error)); }
        Changed();
    }

    /// <summary>Cancels pending and in-progress tasks.</summary>
    public void CancelAll()
    {
        List<Item> active;
        lock (_lock)
        {
            foreach (var item in _items.Where(i => i.State is QueueState.Pending or QueueState.WaitingSlot).ToList())
            { item.WaitCause = null; Finish(item, QueueState.Cancelled, Text("msg.queue.cancelled")); }
            active = _items.Where(i => i.State is QueueState.Searching or QueueState.Downloading).ToList();
            // The pause, marks and streak are cleared unconditionally, and any scheduled resume
            // retry is dropped; active tokens are cancelled after the lock is released.
            ClearPauseLocked();
            _resumeRetry = null;
        }
        foreach (var item in active) item.Cts?.Cancel();
    }

    /// <summary>Snapshot of counts for the dashboard.</summary>
    public (int Pending, int Active, int Done, int Failed) Counts()
    {
        // Rows are projected under the lock, and CountUnits reduces them to the four dashboard
        // counts.
        lock (_lock) { return CountUnits(_items.Select(i => new UnitRow(i.Kind, i.State, i.Metadata, i.Session, i.FileName))); }
    }
}
