/*
 * Runs the queue's background loops over one shared in-memory item list guarded by _lock. The
 * dispatch loop moves download rows from Pending to Searching and from WaitingSlot to Downloading,
 * then hands them to SearchAsync and DownloadAsync outside the lock. The wishlist loop reuses the
 * single connection from EnsureConnectedAsync, and the metadata loop runs the post-transfer
 * fetcher for Metadata rows. Every terminal transition goes through Finish and FinishState, which
 * copy metadata outcomes onto matching download rows, drop persisted queue entries and report a
 * "Queue" event. CountUnits and MetadataPending turn the rows into counters, and WithPoolHoldAsync
 * keeps a session directory out of search dispatch while its pool is edited.
 */
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Services;

/// <summary>
/// The download-queue engine. One shared Soulseek session serves every search and download. A
/// dispatch loop caps the searches in flight at <see cref="MaxConcurrentSearches"/> and the
/// transfers in flight at <see cref="Parallelism"/>. The engine also runs the wishlist loop and the
/// metadata loop.
/// </summary>
public sealed partial class DownloadQueueEngine : IAsyncDisposable
{
    // -- worker loop: a concurrency limit per kind — searches and downloads --
    private async Task LoopAsync()
    {
        var ct = _shutdown.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Resume retries that have come due are applied before the lock is taken, so
                // resumed entries can be picked up in this same tick.
                HashSet<long>? due = TakeDueResumeRetry();
                if (due != null)
                {
                    ResumeQueueEntries(due);
                    _report(new EngineEvent("Queue"));
                }

                Item? toSearch = null;
                var toStart = new List<Item>();
                lock (_lock)
                {
                    // Both flags are sampled once under the lock, so every choice in this tick
                    // sees the same pause and mark state.
                    bool paused = _pause != null, anyMarks = _targetMarks.Count > 0;
                    int active = _items.Count(i => i.Kind == QueueKind.Download && i.State is QueueState.Searching or QueueState.Downloading);
                    // The search pick prefers the first Pending row whose TargetMark is in
                    // _targetMarks and falls back to the first Pending row. Rows whose session
                    // directory is held by WithPoolHoldAsync are never picked. At most one search
                    // starts per tick.
                    if (!paused && _searching < MaxConcurrentSearches && active + _searching < Parallelism + 1
                                && FdBudgetAllowsSearch())
                        toSearch = _items.Where(i => i.Kind == QueueKind.Download && i.State == QueueState.Pending && !_heldSessions.ContainsKey(i.Session.Directory))
                            .FirstOrDefault(i => anyMarks && _targetMarks.Contains(i.TargetMark ?? ""))
                            ?? _items.Where(i => i.Kind == QueueKind.Download && i.State == QueueState.Pending && !_heldSessions.ContainsKey(i.Session.Directory)).FirstOrDefault();
                    // Item-admission gate: a candidate that cannot be admitted waits for a later tick
                    // instead of taking a search slot — denial is not consumption, so a denied item is
                    // never marked Searching.
                    if (toSearch != null && !_allowUnit("DownloadQueueEngine.Search")) toSearch = null;
                    // True when marks exist and the first download row in the list has a non-null
                    // TargetMark. First is only reached once a download row exists, so it cannot
                    // throw on an empty queue. While true, the loop below stops at the first
                    // unmarked row.
                    bool wasFirst = anyMarks && _items.Any(i => i.Kind == QueueKind.Download && i.TargetMark != null && i.TargetMark == _items.First(x => x.Kind == QueueKind.Download).TargetMark);
                    // A row with no mark, or with a mark not in _targetMarks, counts as unmarked.
                    Func<Item, bool> unmarked = i => !(i.TargetMark is string m && _targetMarks.Contains(m));
                    var downloads = paused
                        ? []
                        : _items.Where(i => i.Kind == QueueKind.Download && i.State == QueueState.WaitingSlot).ToList();
                    // Marked rows move to the front and keep their relative order, so marked
                    // transfers take free slots first.
                    if (anyMarks)
                    {
                        var reordered = new List<Item>();
                        reordered.AddRange(downloads.Where(i => i.TargetMark is string m && _targetMarks.Contains(m)));
                        reordered.AddRange(downloads.Where(unmarked));
                        downloads = reordered;
                    }
                    foreach (var item in downloads)
                    {
                        // _downloading + toStart.Count counts transfers already running plus those
                        // chosen this tick. For example, with Parallelism 3, _downloading 2 and
                        // one row already chosen, the loop stops.
                        if (_downloading + toStart.Count >= Parallelism || (wasFirst && unmarked(item)))
                            break;
                        var peer = item.Candidates.FirstOrDefault()?.Username;
                        // Only one transfer per peer at a time, judged by the first candidate's
                        // username. A row with no candidates skips this check.
                        if (peer != null && (_items.Any(o => o.State == QueueState.Downloading && o.Peer == peer) || toStart.Any(o => o.Candidates.FirstOrDefault()?.Username == peer))) continue;
                        // Skips a row whose file (same session, same file name) is already
                        // downloading under another row, and the next line does the same for rows
                        // chosen earlier in this tick.
                        if (_items.Any(o => !ReferenceEquals(o, item) && ReferenceEquals(o.Session, item.Session) && SameFileName(o.SafeFileName, item.SafeFileName) && o.State == QueueState.Downloading)) continue;
                        if (toStart.Any(o => ReferenceEquals(o.Session, item.Session) && SameFileName(o.SafeFileName, item.SafeFileName))) continue;
                        // Same item-admission gate as the search above: a denied candidate stays in
                        // WaitingSlot for a later tick instead of taking a download pool slot.
                        if (!_allowUnit("DownloadQueueEngine.Download")) break;
                        toStart.Add(item);
                    }
                    // States and counters change inside the lock, before the tasks start, so the
                    // next tick cannot pick the same rows again. Each row's token is made here too,
                    // so a cancel of a row shown active always finds it.
                    foreach (var item in toStart) { item.State = QueueState.Downloading; _downloading++; item.Cts = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token); }
                    // Clearing WaitCause and Message removes a previous wait reason from the
                    // display once the row searches again.
                    if (toSearch != null) { toSearch.State = QueueState.Searching; toSearch.StartedAtUtc = DateTimeOffset.UtcNow; if (toSearch.WaitCause != null) { toSearch.WaitCause = null; toSearch.Message = null; } _searching++; toSearch.Cts = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token); }
                }

                // The work runs outside the lock on the thread pool. TrackInFlight receives each
                // task.
                if (toSearch != null) TrackInFlight(Task.Run(() => SearchAsync(toSearch)));
                foreach (var item in toStart) TrackInFlight(Task.Run(() => DownloadAsync(item)));
                if (toSearch != null || toStart.Count > 0) _report(new EngineEvent("Queue"));
                await RefreshHeartbeatsIfDueAsync();
            }
            catch (Exception ex)
            {
                // Any failure in a tick is logged and the loop goes on to the next tick.
                LogKey("msg.log.err.loop.01", null, ("detail", ex.Message));
            }

            // Wakes on a signal or after 500 ms. ContinueWith discards the result and any
            // cancellation exception, so shutdown ends the wait quietly and the while condition
            // exits.
            await _wake.WaitAsync(TimeSpan.FromMilliseconds(500), ct).ContinueWith(_ => { });
        }
    }

    // -- the program-wide shared connection: connect + login on first need --
    private async Task<ISoulseekDownloadService> EnsureConnectedAsync(CancellationToken ct)
    {
        // Serializes callers so that concurrent first calls create only one session and log in
        // only once.
        await _connectLock.WaitAsync(ct);
        try
        {
            // The pool session is created with the default quality filter.
            if (_soulseek == null)
            {
                // The session is created once and reused by every caller. Later calls only
                // reconnect it when IsConnected is false.
                _soulseek = _soulseekFactory(QualityFilter.Default);
                LogKey("msg.log.ensure_connected.01", null);
            }
            if (!_soulseek.IsConnected)
            {
                var (username, password) = _soulseekCredentials();
                // The null-forgiving operators pass the credentials on as they are, even when one
                // of them is null.
                await _soulseek.ConnectAsync(username!, password!);
                LogKey("msg.log.ensure_connected.02", null);
            }
            return _soulseek;
        }
        finally { _connectLock.Release(); }
    }

    // -- wishlist loop: one candidate per cycle, at the wishlist interval --
    private async Task WishlistLoopAsync()
    {
        var ct = _shutdown.Token;
        while (!ct.IsCancellationRequested)
        {
            TimeSpan wait;
            try
            {
                var soulseek = await EnsureConnectedAsync(ct);
                // The unit gate is checked before the pause flag, and at most one candidate is
                // processed per cycle.
                if (_allowUnit("DownloadQueueEngine.Wishlist") && !IsPaused)
                    await ProcessOneWishlistCandidateAsync(soulseek, ct);
                // Uses the interval reported by the session, or WishlistIntervalFallbackSeconds
                // when it reports none.
                wait = TimeSpan.FromSeconds(soulseek.WishlistIntervalSeconds ?? WishlistIntervalFallbackSeconds);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Disk-write failures, as classified by DiskWriteErrors, pause the queue. Any
                // other error is only logged, and the next cycle waits the fallback interval.
                if (DiskWriteErrors.Classify(ex) is { } cause) PauseForDisk(null, cause, _quarantineRoot, "cykl listy życzeń", ex);
                LogKey("msg.log.err.wishlist_loop.01", null, ("detail", ex.Message));
                wait = TimeSpan.FromSeconds(WishlistIntervalFallbackSeconds);
            }
            try { await Task.Delay(wait, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    // -- metadata loop: the post-transfer phase --
    private async Task MetadataLoopAsync()
    {
        var ct = _shutdown.Token;
        while (!ct.IsCancellationRequested)
        {
            Item? item;
            // Takes the oldest Pending metadata row, so metadata rows run one at a time in list
            // order.
            lock (_lock) item = _items.FirstOrDefault(i => i.Kind == QueueKind.Metadata && i.State == QueueState.Pending);
            if (item is null || !_allowUnit("DownloadQueueEngine.Metadata"))
                await _metadataWake.WaitAsync(TimeSpan.FromSeconds(1), ct).ContinueWith(_ => { });
            else if (_metadataFetcher is null || item.Job is null)
            {
                // A row that cannot be processed fails at once instead of waiting forever.
                lock (_lock) Finish(item, QueueState.Failed, Text("msg.queue.no_metadata_worker"));
            }
            else
            {
                string tag = Tag(item);
                // The linked source lets this item be cancelled on its own, and shutdown cancels
                // it as well. FinishState disposes it.
                item.Cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                lock (_lock) { item.State = QueueState.Downloading; item.Metadata = MetadataState.Running; item.StartedAtUtc = DateTimeOffset.UtcNow; }
                _report(new EngineEvent("Queue"));
                LogKey("msg.log.metadata_loop.01", item.Id, ("track", tag));
                try
                {
                    // Runs outside the lock. Its summary becomes both the item's message and its
                    // metadata message.
                    string summary = await _metadataFetcher(item.Job, item.Cts!.Token);
                    lock (_lock)
                    {
                        item.Metadata = MetadataState.Done;
                        item.MetadataMessage = summary;
                        Finish(item, QueueState.Downloaded, summary);
                        // Copies the result to download rows of the same session and file name.
                        // FinishState only updates rows still Pending or Running, and this line
                        // updates them all.
                        foreach (var i in _items.Where(i => i.Kind == QueueKind.Download && i.FileName == item.FileName && ReferenceEquals(i.Session, item.Session))) { i.Metadata = MetadataState.Done; i.MetadataMessage = summary; }
                    }
                    LogKey("msg.log.metadata_loop.02", item.Id, ("track", tag), ("summary", summary));
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // A cancellation that did not come from shutdown counts as a cancelled item.
                    // During shutdown, both filters are false and the exception leaves the loop.
                    lock (_lock) { item.Metadata = MetadataState.Error; Finish(item, QueueState.Cancelled, Text("msg.queue.cancelled")); }
                    LogKey("msg.log.metadata_loop.03", item.Id, ("track", tag));
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    lock (_lock) { item.Metadata = MetadataState.Error; item.MetadataMessage = ex.Message; Finish(item, QueueState.Failed, ex.Message); }
                    LogKey("msg.log.err.metadata_loop.01", item.Id, ("track", tag), ("detail", ex.Message));
                }
            }
        }
    }

    // -- logic --

    // A search's failure is transient when it happened for no query-specific reason.
    internal static bool IsTransientSearchError(string message) =>
        message.Contains("must be connected", StringComparison.OrdinalIgnoreCase)
        || message.Contains("disconnect", StringComparison.OrdinalIgnoreCase)
        || message.Contains("timed out", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The fd soft-limit gate: may another search start without the reserve of every search in
    /// flight plus the new one (each min(4000, 40 % of the soft limit) descriptors) pushing the
    /// process past the soft limit? The open-fd count is sampled at most once per
    /// <see cref="FdSampleInterval"/>; without a count or a limit the gate stays open.
    /// </summary>
    private bool FdBudgetAllowsSearch()
    {
        var now = DateTimeOffset.UtcNow;
        // Samples the open-descriptor count at most once per FdSampleInterval. Between samples the
        // cached value is reused.
        if (now - _fdSampledAt >= FdSampleInterval) { _fdOpenCached = FileDescriptorLimit.OpenCount(); _fdSampledAt = now; }
        int? open = _fdOpenCached;
        ulong? limit = FileDescriptorLimit.SoftLimit();
        // Without a count or a soft limit, the search is allowed.
        if (!open.HasValue || !limit.HasValue) return true;
        // The reserve per search is 40 % of the soft limit, capped at 4000. With a limit of 1024
        // it is 409, and with 65536 it is 4000.
        ulong per = Math.Min(4000, limit.Value * 4 / 10);
        // With limit 1024 and 100 open descriptors: no search in flight gives 100 + 409 = 509,
        // allowed. One gives 100 + 818 = 918, allowed. Two give 100 + 1227 = 1327, denied.
        bool ok = (ulong)open.Value + (ulong)(1 + _searching) * per <= limit.Value;
        // _fdPressureLogged makes the log record only changes between pressure and relief, not
        // every denied tick.
        if (!ok && !_fdPressureLogged) { _fdPressureLogged = true; LogKey("msg.log.fd_budget_allows_search.01", null, ("open", open), ("limit", limit), ("_searching", _searching), ("reserve", per)); }
        else if (ok && _fdPressureLogged) { _fdPressureLogged = false; LogKey("msg.log.fd_budget_allows_search.02", null, ("open", open), ("limit", limit)); }
        return ok;
    }

    private static string Tag(DownloadQueueEngine.Item i) => $"[{i.Session.Name}] {i.Track.PrimaryArtist} - {i.Track.Title}";

    // The metadata outcome of a finished metadata item: Downloaded ⇒ Done, Cancelled ⇒ None,
    // anything else ⇒ Error.
    internal static MetadataState MetadataOutcome(QueueState finalState) => finalState switch
    {
        QueueState.Downloaded => MetadataState.Done,
        QueueState.Cancelled => MetadataState.None,
        _ => MetadataState.Error
    };

    /// <summary>
    /// Lifecycle counters: waiting = a download row in Pending/WaitingSlot; active = a download row in
    /// Searching/Downloading, or a Downloaded row whose metadata is still pending/running or whose
    /// track has a non-final metadata row (such a row also counts in MetaQueued); a metadata row
    /// without a download row of its track counts active (and MetaQueued) while non-final, done
    /// otherwise; every other download row counts done.
    /// </summary>
    internal static (int Waiting, int Active, int Done, int MetaQueued) CountUnits(IEnumerable<UnitRow> rows)
    {
        // The rows are materialized once, because they are enumerated several times.
        var list = rows.ToList();
        var downs = list.Where(r => r.Kind == QueueKind.Download).ToList();
        var metas = list.Where(r => r.Kind == QueueKind.Metadata).ToList();
        int active = 0, waiting = 0, done = 0, metaQueued = 0;
        // Example: a Downloaded row whose metadata is Running, plus one Failed row, gives Active
        // 1, MetaQueued 1 and Done 1.
        foreach (var d in downs)
            if (d.State is QueueState.Pending or QueueState.WaitingSlot) waiting++;
            else if (d.State is QueueState.Searching or QueueState.Downloading) active++;
            else if (
                d.State == QueueState.Downloaded
                && (d.Metadata is MetadataState.Pending or MetadataState.Running || metas.Any(m => !m.State.IsFinal() && TargetsSameFile(d, m))))
                { active++; metaQueued++; }
            else done++;
        // Metadata rows matched by a download row were already counted through it and are skipped
        // here, so a track is never counted twice.
        foreach (var m in metas)
            if (!downs.Any(d => TargetsSameFile(d, m)))
                if (m.State.IsFinal()) done++;
                else { active++; metaQueued++; }
        return (waiting, active, done, metaQueued);
    }

    public int MetadataPending
    {
        get
        {
            // Counts metadata rows that are not yet final, including one the loop is running.
            lock (_lock) return _items.Count(i => i.Kind == QueueKind.Metadata && !i.State.IsFinal());
        }
    }

    private void Finish(Item item, QueueState state, (string Key, IReadOnlyDictionary<string, object>? Args) text)
    {
        // Stores a localization key with arguments, while the other overload stores a plain
        // message. Both then run the same state change.
        item.SetText(text);
        FinishState(item, state);
    }

    private void Finish(Item item, QueueState state, string message)
    {
        item.Message = message;
        FinishState(item, state);
    }

    // The caller holds _lock.
    private void FinishState(Item item, QueueState state)
    {
        item.State = state;
        item.FinishedAtUtc = DateTimeOffset.UtcNow;
        // Clearing the pause and the marks is only tried on final states, so a row moving into a
        // non-final state does not clear them.
        if (state.IsFinal())
        {
            if (item.Kind == QueueKind.Download && state == QueueState.Cancelled)
                ClearPauseIfQueueEmptyLocked();
            ClearMarksIfQueueEmptyLocked();
        }
        // Disposing and nulling Cts on every transition means a later cancel of this item has no
        // source to cancel.
        item.Cts?.Dispose();
        item.Cts = null;
        if (item.Kind == QueueKind.Metadata && state.IsFinal())
        {
            var outcome = MetadataOutcome(state);
            foreach (var download in _items.Where(i => i.Kind == QueueKind.Download && ReferenceEquals(i.Session, item.Session) && i.FileName == item.FileName
                                                       && i.Metadata is MetadataState.Pending or MetadataState.Running))
            {
                download.Metadata = outcome;
                // ??= keeps a message the download row already has. Otherwise it takes the
                // metadata row's MetadataMessage, then its Message.
                download.MetadataMessage ??= item.MetadataMessage ?? item.Message;
            }
        }
        // While closing, a failed, skipped or cancelled item keeps its persisted queue entry.
        if (item.QueueEntryId is long entryId
            && !(_closing && state is QueueState.Failed or QueueState.Skipped or QueueState.Cancelled))
        {
            // The id is cleared before the delete starts, so a second Finish of the same item
            // cannot delete the entry again. The delete is started without being awaited.
            item.QueueEntryId = null;
            DeleteQueueEntryAsync(entryId);
        }
        // Only download rows can complete a session. Metadata rows never trigger it.
        if (item.Kind == QueueKind.Download)
            CompleteSessionIfDoneLocked(item.Session);
        // Every finish reports a "Queue" event, whether the state is final or not.
        _report(new EngineEvent("Queue"));
    }

    /// <summary>Runs <paramref name="action"/> while the session directory is held out of search
    /// dispatch. The hold lists the session's waiting and busy tracks; its changes are applied when
    /// the action ends.</summary>
    public async Task<T> WithPoolHoldAsync<T>(string sessionDirectory, Func<PoolHold, Task<T>> action)
    {
        var hold = new PoolHold();
        lock (_lock)
        {
            // A count per directory lets holds on the same directory nest. The directory stays
            // held until the last one ends.
            _heldSessions[sessionDirectory] = _heldSessions.GetValueOrDefault(sessionDirectory) + 1;
            // Pending tracks go to Waiting. Every other non-final state, such as WaitingSlot,
            // Searching or Downloading, goes to Busy.
            foreach (var item in _items.Where(i => i.Kind == QueueKind.Download && SameDirectory(i.Session.Directory, sessionDirectory) && !i.State.IsFinal()))
                (item.State == QueueState.Pending ? hold.Waiting : hold.Busy).Add(item.Track);
        }
        try
        {
            return await action(hold);
        }
        finally
        {
            bool changed;
            lock (_lock)
            {
                // Changes are applied in finally, so they apply even when the action throws, and
                // before the hold is released.
                changed = ApplyPoolChangesLocked(sessionDirectory, hold);
                if (--_heldSessions[sessionDirectory] == 0)
                    _heldSessions.Remove(sessionDirectory);
            }
            if (changed)
            {
                // Change notification and the position sync run outside the lock, and only when
                // the pool changed.
                Changed();
                SyncQueueEntryPositionsAsync();
            }
        }
    }

    /// <summary>
    /// The dispatch loop's hold check uses the dictionary's own key comparison. The hold listing
    /// uses this case-insensitive match.
    /// </summary>
    private static bool SameDirectory(string left, string right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
}
