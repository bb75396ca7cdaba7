/*
 * The two steps the dispatch loop hands a download row to. SearchAsync asks the shared Soulseek
 * session for the track through the existing variant chain (the pool's enabled aliases first),
 * which filters and ranks the files by the session's quality filter. It drops sources rejected for
 * the track and keeps the best few: the row then waits for a transfer slot, or ends as NotFound
 * with the round and the alias prompt recorded. DownloadAsync tries those candidates in order, one
 * transfer per peer at a time, into the session folder (a replacement goes beside the kept file
 * through PlaceReplacement). Success writes the index, the track and source rows, the pool round
 * and optionally a metadata job; a disk write failure pauses the queue; when every candidate fails
 * the row goes back to Pending until TransferFailureMax is reached. A row whose token was cancelled
 * ends Cancelled, whatever the search or the transfer returned. Both steps release their slot
 * counter when they end.
 */
using System.Security.Cryptography;
using System.Text.Json;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Services;

public sealed partial class DownloadQueueEngine : IAsyncDisposable
{
    private async Task SearchAsync(Item item)
    {
        var tag = Tag(item);
        CancellationTokenSource cts;
        lock (_lock) cts = item.Cts ??= CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        var ct = cts.Token;
        item.RoundStartedAt = DateTimeOffset.UtcNow;
        try
        {
            var rejected = RejectedSourcesFor(item);
            var (key, args) = SearchStartLine(tag, item.Track.Duration, rejected.Count, item.ReplacesPrefix);
            LogKey(key, item.Id, args);
            var view = await LoadAliasViewAsync(item);
            var soulseek = await EnsureConnectedAsync(ct);

            SearchAttemptResult attempt;
            using (var scope = _telemetry.Begin(SearchScopeKind.Element, "element", item.Id))
            {
                // Ranking and the quality filter belong to the search service; the engine only
                // leaves out the sources already rejected for this track.
                attempt = await soulseek.FindCandidatesAsync(item.Track,
                    view?.Enabled.OrderBy(a => a.Position).Select(ToAliasQuery).ToList() ?? [], [], ct, item.Session.Filter);
                scope.SetResult(attempt.Candidates.Count, attempt.Responses, attempt.Files);
            }
            var candidates = attempt.Candidates.Where(c => !IsRejected(c, rejected)).Take(MaxCandidatesToTry).ToList();

            if (candidates.Count > 0)
            {
                lock (_lock)
                {
                    if (item.State != QueueState.Searching) return;
                    ct.ThrowIfCancellationRequested();
                    item.Candidates = candidates;
                    item.AliasId = attempt.AliasId;
                    item.State = QueueState.WaitingSlot;
                    item.Cts = null;
                }
                cts.Dispose();
                return;
            }

            if (NotFoundSettleHookForTest is { } hook) await hook();
            bool settled;
            lock (_lock)
            {
                // A row cancelled meanwhile keeps its final state; one whose token was cancelled
                // ends Cancelled.
                ct.ThrowIfCancellationRequested();
                settled = item.State == QueueState.Searching;
                if (settled)
                {
                    item.Session.NotFound++;
                    FinishState(item, QueueState.NotFound);
                }
            }
            if (!settled) return;
            LogNotFound(item);
            await RecordRoundAsync(item, "no_match", _shutdown.Token);
            await RunAliasPromptStepAsync(item, view, _shutdown.Token);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            lock (_lock) if (!item.State.IsFinal()) Finish(item, QueueState.Cancelled, Text("msg.queue.cancelled"));
        }
        catch (Exception ex) when (IsTransientSearchError(ex.Message))
        {
            // The network, not the query, failed: the row searches again after a pause.
            LogKey("msg.log.err.loop.01", item.Id, ("detail", $"{tag}: {ex.Message}"));
            try { await Task.Delay(NoNetworkRetryDelay, ct); }
            catch (OperationCanceledException) { }
            lock (_lock)
            {
                if (item.State != QueueState.Searching) { }
                else if (ct.IsCancellationRequested) Finish(item, QueueState.Cancelled, Text("msg.queue.cancelled"));
                else { item.State = QueueState.Pending; item.Message = ex.Message; item.Cts = null; cts.Dispose(); }
            }
        }
        catch (Exception ex)
        {
            LogKey("msg.log.err.loop.01", item.Id, ("detail", $"{tag}: {ex.Message}"));
            lock (_lock) if (!item.State.IsFinal()) Finish(item, QueueState.Failed, ex.Message);
        }
        finally
        {
            lock (_lock) _searching--;
            Changed();
        }
    }

    private async Task DownloadAsync(Item item)
    {
        var tag = Tag(item);
        var session = item.Session;
        var directory = session.Directory;
        CancellationTokenSource cts;
        lock (_lock) cts = item.Cts ??= CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        var ct = cts.Token;
        string? partial = null;
        var failures = 0;
        Exception? lastError = null;
        try
        {
            if (DownloadStartHook is { } hook) await hook();
            var soulseek = await EnsureConnectedAsync(ct);
            var attemptKey = SessionReview.AttemptKey(item.AddedAtUtc, item.SafeFileName);

            foreach (var candidate in item.Candidates)
            {
                // A replacement is fetched into a part file and then placed in the alternative
                // folder; a first download is written under its final name.
                var fileName = item.SafeFileName + Path.GetExtension(candidate.File.Filename);
                var finalPath = item.ReplacesPrefix is null
                    ? Path.Combine(directory, fileName)
                    : Path.Combine(SessionReview.AlternativeDirectory(directory), fileName);
                var target = item.ReplacesPrefix is null ? finalPath : SessionReview.PartPath(Path.Combine(directory, fileName));
                var existed = File.Exists(target);
                if (item.ReplacesPrefix is null)
                    _review.BeginDownload(directory, item.SafeFileName, fileName, attemptKey);

                var peer = _perPeer.GetOrAdd(candidate.Username, _ => new SemaphoreSlim(1, 1));
                await peer.WaitAsync(ct);
                try
                {
                    lock (_lock) { item.Peer = candidate.Username; item.Progress = 0; item.TransferState = null; }
                    _report(new EngineEvent("Queue"));
                    partial = existed ? null : target;
                    // The timeout counts from the last progress report, so a slow but moving
                    // transfer is not cut off.
                    using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    stall.CancelAfter(DownloadTimeout);
                    await soulseek.DownloadAsync(candidate, target, stall.Token, (state, percent) =>
                    {
                        try { stall.CancelAfter(DownloadTimeout); }
                        catch (ObjectDisposedException) { }
                        bool changed;
                        lock (_lock)
                        {
                            changed = item.TransferState != state.ToString();
                            item.TransferState = state.ToString();
                            item.Progress = percent;
                        }
                        if (changed) _report(new EngineEvent("Queue"));
                    });
                    ct.ThrowIfCancellationRequested();
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    if (partial is not null && !IsFileAlreadyExists(ex) && File.Exists(partial))
                        AudioRemoval.RemoveTemporary(partial, "niedokończone pobranie po błędzie");
                    partial = null;
                    if (DiskWriteErrors.Classify(ex) is { } cause)
                    {
                        lock (_lock) item.TargetMark = MarkFor(cause, directory);
                        PauseForDisk(item, cause, directory, "pobieranie", ex);
                        return;
                    }
                    failures++;
                    lastError = ex;
                    await RecordSourceAsync(item, candidate, ex.Message, null);
                    continue;
                }
                finally
                {
                    peer.Release();
                }

                if (item.ReplacesPrefix is not null && !PlaceReplacement(item, tag, target, finalPath, attemptKey))
                {
                    lock (_lock) { session.Skipped++; FinishState(item, QueueState.Skipped); }
                    return;
                }
                if (item.ReplacesPrefix is null)
                    _review.WriteMirror(directory, item.SafeFileName);
                var sidecar = TrackMetadata.SidecarPath(directory, item.SafeFileName);
                if (item.Restoring && TrackMetadata.Read(sidecar) is { IsFileGone: true } gone)
                    (gone with { FileState = null }).Write(sidecar);

                lock (_lock)
                {
                    // Until here a cancel still removes the new file.
                    ct.ThrowIfCancellationRequested();
                    OnAudioWrittenLocked(directory);
                    item.FileName = Path.GetFileName(finalPath);
                    item.Progress = 100;
                    session.Downloaded++;
                    FinishState(item, QueueState.Downloaded);
                }
                partial = null;
                lock (session.IndexLock)
                {
                    session.Index.Append(new(item.Track.Title, item.Track.PrimaryArtist, item.Track.Duration,
                        SpotifyUrlOf(item.Track.SpotifyId), item.Track.SourcePlaylistName, item.Track.SourcePlaylistUrl,
                        finalPath, DateTimeOffset.UtcNow, "Downloaded", candidate.Username, candidate.File.Filename));
                }
                await RecordSourceAsync(item, candidate, "downloaded", finalPath);
                await RecordRoundAsync(item, "downloaded", _shutdown.Token);
                if (AutoMetadata && _metadataFetcher is not null && item.ReplacesPrefix is null)
                    EnqueueMetadata([new MetadataJob(directory, finalPath, item.Track, sidecar)]);
                return;
            }

            // Every candidate failed: below the limit the row searches again in a later round.
            bool final;
            int counter;
            lock (_lock)
            {
                if (item.State != QueueState.Downloading) return;
                ct.ThrowIfCancellationRequested();
                counter = ++item.Retries;
                final = counter >= TransferFailureMax;
                item.Peer = null;
                item.TransferState = null;
                item.Progress = 0;
                item.Candidates = [];
                if (final)
                {
                    session.TransferFailed++;
                    Finish(item, QueueState.Failed, lastError?.Message ?? "");
                }
                else
                {
                    item.State = QueueState.Pending;
                    item.Cts = null;
                    cts.Dispose();
                }
            }
            var (key, args) = TransferFailedLine(tag, failures, counter, TransferFailureMax, item.TransferFailedQ is not null);
            LogKey(key, item.Id, args);
            await RecordRoundAsync(item, "transfer_failed", _shutdown.Token, failures);
            FailedRoundSettledForTest?.Invoke();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            if (partial is not null && File.Exists(partial))
                AudioRemoval.RemoveTemporary(partial, "niedokończone pobranie po anulowaniu");
            lock (_lock) if (!item.State.IsFinal()) Finish(item, QueueState.Cancelled, Text("msg.queue.cancelled"));
        }
        catch (Exception ex)
        {
            LogKey("msg.log.err.loop.01", item.Id, ("detail", $"{tag}: {ex.Message}"));
            lock (_lock) if (!item.State.IsFinal()) Finish(item, QueueState.Failed, ex.Message);
        }
        finally
        {
            lock (_lock) _downloading--;
            Changed();
        }
    }

    /// <summary>
    /// Records the candidate's source the way the wish-list path does: the track row (kept on the
    /// item), the source with its remote user and path, and one attempt. A finished file also makes
    /// the source materialized, accepts it unless it is a replacement awaiting review, and stores
    /// the content hash. Storage failures are only logged.
    /// </summary>
    private async Task RecordSourceAsync(Item item, SoulseekFileCandidate candidate, string outcome, string? filePath)
    {
        try
        {
            await using var db = NewDb();
            var ct = CancellationToken.None;
            item.DbTrackId ??= (await TrackPersistenceService.EnsureTrackAsync(db,
                string.IsNullOrEmpty(item.Track.SpotifyId) ? null : item.Track.SpotifyId, item.Track.Title,
                item.Track.PrimaryArtist, (int)item.Track.Duration.TotalMilliseconds, ct)).Id;
            var trackId = item.DbTrackId.Value;
            var location = JsonSerializer.Serialize(new { user = candidate.Username, path = candidate.File.Filename });
            var source = await TrackPersistenceService.EnsureSourceAsync(db, trackId, "soulseek", location, candidate.Query, ct,
                LogWishlistCandidateDetail);
            var origin = item.AliasId is long aliasId ? AttemptOrigin.Alias(aliasId) : AttemptOrigin.Queue;
            if (filePath is null)
            {
                await TrackAcceptanceService.RecordAttemptAsync(db, source.Id, outcome, false, ct, AttemptKind.TransferFailed, origin);
                return;
            }

            source.State = "materialized";
            source.FilePath = filePath;
            await db.SaveChangesAsync(ct);
            await TrackAcceptanceService.RecordAttemptAsync(db, source.Id, outcome, true, ct, AttemptKind.Downloaded, origin);
            if (item.ReplacesPrefix is null)
                await TrackAcceptanceService.SetAcceptedSourceAsync(db, trackId, source.Id, ct);
            await using var fs = File.OpenRead(filePath);
            await TrackPersistenceService.SetContentHashAsync(db, trackId, await SHA256.HashDataAsync(fs, ct), ct);
        }
        catch (Exception e) when (PoolRounds.IsSwallowableWriteError(e))
        {
            LogKey("msg.log.err.loop.01", item.Id, ("detail", $"{Tag(item)}: {e.Message}"));
        }
    }
}
