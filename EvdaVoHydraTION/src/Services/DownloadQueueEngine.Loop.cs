/*
 * Manages the playlist download queue: it applies deferred playlist pool changes, finishes
 * sessions and chooses which sources and files a track may use. Pool changes wait in a PoolHold
 * per session directory, and ApplyPoolChangesLocked applies them under _lock. Helpers
 * sort exceptions into failures on the source side and file-exists failures, and filter candidates
 * against rejected sources. DisposeAsync stops the loops, releases queue claims, waits a bounded
 * time for tracked tasks and disposes the Soulseek client last.
 */
using Soulseek;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using File = System.IO.File;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Services;

public sealed partial class DownloadQueueEngine : IAsyncDisposable
{
    /// <summary>
    /// Must run while _lock is held. Removals only touch Pending downloads of this directory, so
    /// active or finished items stay. Inserts only go into a session that still has unfinished
    /// downloads. Returns whether _items changed.
    /// </summary>
    private bool ApplyPoolChangesLocked(string sessionDirectory, PoolHold hold)
    {
        bool changed = false;

        foreach (var match in hold.Removals)
        {
            // ToList takes a snapshot so items can be removed from _items inside the loop.
            foreach (var item in _items.Where(i => i.Kind == QueueKind.Download
                && SameDirectory(i.Session.Directory, sessionDirectory)
                && i.State == QueueState.Pending
                && match(i.Track)).ToList())
            {
                changed = true;
                _items.Remove(item);
                --item.Session.Total;
                if (item.QueueEntryId is long id)
                {
                    // The id is cleared before the delete starts, so the entry cannot be deleted
                    // twice.
                    item.QueueEntryId = null;
                    DeleteQueueEntryAsync(id);
                }

                // Each removal may have emptied the queue or finished the session, so these checks
                // run after every removed item.
                ClearPauseIfQueueEmptyLocked();
                ClearMarksIfQueueEmptyLocked();
                CompleteSessionIfDoneLocked(item.Session);
            }
        }

        if (hold.Inserts.Count == 0 || !_sessions.TryGetValue(sessionDirectory, out var session))
        {
            return changed;
        }

        foreach (var (track, insertBefore) in hold.Inserts)
        {
            // Recomputed for each insert, so tracks added earlier in this loop count for duplicate
            // checks.
            var active = _items.Where(i => i.Session == session && i.Kind == QueueKind.Download
                && !i.State.IsFinal()).ToList();
            if (active.Count == 0)
            {
                continue;
            }

            string safe = DownloaderPaths.TrackBaseName(track.PrimaryArtist, track.Title);
            bool noId = string.IsNullOrEmpty(track.SpotifyId);
            // Tracks with a Spotify id match by id. Tracks without one match only id-less items
            // with the same base file name, ignoring case.
            if (active.Any(i => noId
                ? string.IsNullOrEmpty(i.Track.SpotifyId) && string.Equals(i.SafeFileName, safe, StringComparison.OrdinalIgnoreCase)
                : i.Track.SpotifyId == track.SpotifyId))
            {
                continue;
            }

            if (IsFileGone(session.Directory, safe))
            {
                continue;
            }

            var added = new Item
            {
                Id = Guid.NewGuid().ToString("N")[..10],
                Session = session,
                Track = track,
                SafeFileName = safe,
            };
            // The new track goes before the first queued item that insertBefore accepts, otherwise
            // at the end. Example: queued A, B, C at indices 3, 4, 5 and a predicate accepting B
            // gives insertIndex 4, and B shifts to 5.
            var anchor = active.FirstOrDefault(i => i.State == QueueState.Pending && insertBefore(i.Track));
            int insertIndex = anchor is null ? _items.Count : _items.IndexOf(anchor);
            _items.Insert(insertIndex, added);
            ++session.Total;
            changed = true;
            ClearPoolRepairFlagAsync(track, session.Directory);
            if (session.DbSessionId is not null)
            {
                // The stored position is insertIndex, the same index used in _items.
                _ = PersistQueueEntryAsync(added, session.DbSessionId.Value, insertIndex, CancellationToken.None);
            }
        }

        return changed;
    }

    /// <summary>
    /// Runs only when the session has at least one download and every download is in a final state.
    /// Stamps the finish time, writes the session info and logs the summary counts.
    /// </summary>
    private void CompleteSessionIfDoneLocked(SessionContext session)
    {
        var downloads = _items.Where(i => i.Session == session && i.Kind == QueueKind.Download).ToList();
        if (downloads.Count == 0 || !downloads.All(i => i.State.IsFinal()))
        {
            return;
        }

        // Any cancelled item of the session counts here, not only downloads.
        bool cancelled = _items.Any(i => i.Session == session && i.State == QueueState.Cancelled);
        // While shutting down, a run cut short by cancellation is not stamped as finished.
        if (_closing && cancelled)
        {
            return;
        }

        session.Info = session.Info with
        {
            LastRunFinishedAtUtc = DateTimeOffset.UtcNow,
            LastRunCancelled = cancelled,
        };
        try
        {
            // An IOException here is caught, so the summary is still logged when the info file
            // cannot be written.
            session.Info.Write(session.Directory);
        }
        catch (IOException)
        {
        }

        var (key, args) = SessionFinishedLine(session.Name, session.Downloaded, session.NotFound, session.Skipped,
            cancelled);
        LogKey(key, null, args);
    }

    /// <summary>
    /// NotFound records go into the shared download index. IndexLock serialises appends from
    /// concurrent workers in the same session.
    /// </summary>
    private void LogNotFound(Item item)
    {
        lock (item.Session.IndexLock)
        {
            item.Session.Index.Append(new(
                item.Track.Title,
                item.Track.PrimaryArtist,
                item.Track.Duration,
                SpotifyUrlOf(item.Track.SpotifyId),
                item.Track.SourcePlaylistName,
                item.Track.SourcePlaylistUrl,
                "",
                DateTimeOffset.UtcNow,
                "NotFound",
                "",
                ""));
        }
    }

    /// <summary>
    /// An empty id gives an empty string, otherwise the track page address.
    /// </summary>
    private static string SpotifyUrlOf(string spotifyId) => string.IsNullOrEmpty(spotifyId)
        ? ""
        : $"https://open.spotify.com/track/{spotifyId}";

    /// <summary>
    /// Compares after Unicode composition, so composed and decomposed forms of the same accented
    /// name match. Normalize throws ArgumentException on invalid Unicode, so that case falls back
    /// to a plain case-insensitive compare.
    /// </summary>
    internal static bool SameFileName(string a, string b)
    {
        try
        {
            return string.Equals(a.Normalize(NormalizationForm.FormC), b.Normalize(NormalizationForm.FormC),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// True only if every exception in the inner chain is of a source-side type or is an
    /// IOException with a SocketException below it. Example: an IOException wrapping a
    /// SocketException gives true. Any InvalidOperationException in the chain gives false.
    /// </summary>
    internal static bool IsSourceSideFailure(Exception ex)
    {
        for (Exception? cur = ex; cur is not null; cur = cur.InnerException)
        {
            bool source = cur is SoulseekClientException or TimeoutException or OperationCanceledException
                or SocketException;
            if (!source && !(cur is IOException && HasSocketCause(cur)))
            {
                return false;
            }
        }
        return true;
    }

    private static bool HasSocketCause(Exception ex)
    {
        for (Exception? cur = ex.InnerException; cur is not null; cur = cur.InnerException)
        {
            if (cur is SocketException)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Walks the inner chain and checks each IOException's HResult against the first value, or its
    /// low 16 bits against the second.
    /// </summary>
    internal static bool IsFileAlreadyExists(Exception ex)
    {
        for (Exception? cur = ex; cur is not null; cur = cur.InnerException)
        {
            if (cur is IOException io)
            {
                int hr = io.HResult;
                if (hr == 0x11 || (hr & 0xFFFF) == 0x50)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the path of the first non-deleted review file in each audit state, or null when none
    /// exists. Both pending and accepted files count as primary.
    /// </summary>
    internal (string? primary, string? rejected, string? kept) FindFilesForTrack(string directory, string safeFileName)
    {
        var files = _review.ForTrack(directory, safeFileName, includeEmpty: false);
        string? Find(Func<string, bool> wanted) => files.FirstOrDefault(f => wanted(f.Review.State)).Path;
        return (
            Find(s => s is "pending" or "accepted"),
            Find(s => s == "rejected"),
            Find(s => s == "kept_bad"));
    }

    /// <summary>
    /// True when the file name, without its extension, splits with no state prefix.
    /// </summary>
    private static bool HasNoStatePrefix(string path) =>
        StatePrefix.Split(Path.GetFileNameWithoutExtension(path)).Code is null;

    /// <summary>
    /// Refuses when an alternative already exists, or when a second file exists next to both a
    /// rejected and a kept file. Otherwise replaces gets "X" when a rejected file exists, "Z" when
    /// only a kept one exists, or null when neither exists.
    /// </summary>
    private bool TryPlanReplacement(
        string directory,
        PlaylistTrack track,
        string safe,
        string? rejected,
        string? kept,
        out string? replaces)
    {
        replaces = null;
        var alternative = _review.Alternative(directory, safe);
        bool secondFile = alternative is null && _review.HasSecondFile(directory, safe) && rejected is not null && kept is not null;
        if (alternative is not null || secondFile)
        {
            LogKey("msg.log.enqueue_playlist.07", null, [("primary_artist", track.PrimaryArtist), ("title", track.Title)]);
            return false;
        }

        replaces = rejected is not null ? "X" : kept is not null ? "Z" : null;
        return true;
    }

    /// <summary>
    /// The replacement goes into finalPath only if nothing is there yet and the review store
    /// records the alternative. Otherwise the temporary download is deleted and false is returned.
    /// </summary>
    private bool PlaceReplacement(
        Item item,
        string tag,
        string temporary,
        string finalPath,
        string attemptKey)
    {
        string directory = item.Session.Directory;
        if (File.Exists(finalPath) ||
            !_review.BeginAlternative(directory, item.SafeFileName, Path.GetFileName(finalPath), attemptKey))
        {
            AudioRemoval.RemoveTemporary(temporary, "zamiennik bez miejsca obok dotychczasowego pliku");
            LogKey("msg.log.download.09", item.Id, [("track", tag), ("file_name", Path.GetFileName(finalPath))]);
            return false;
        }

        AudioRemoval.PlaceDownloaded(temporary, finalPath);
        return true;
    }

    /// <summary>
    /// Starts from the session's rejected sources for this track. When the item replaces an
    /// existing file, every source already in the index for the same artist and title is added as
    /// manually rejected. A replacement therefore never fetches the same source again.
    /// </summary>
    private static List<RejectedSource> RejectedSourcesFor(Item item)
    {
        var rejected = item.Session.Rejected.ForTrack(item.SafeFileName).ToList();

        if (item.ReplacesPrefix is not null)
        {
            foreach (var r in item.Session.Index.ReadRecords().Where(r =>
                string.Equals(DownloaderPaths.TrackBaseName(r.Artist, r.Title), item.SafeFileName,
                    StringComparison.OrdinalIgnoreCase)))
            {
                // Skips sources already listed, matched by username and file name, ignoring case.
                if (!rejected.Any(x => x.Username == r.SourceUsername && string.Equals(
                        x.Filename, r.SourceFilename, StringComparison.OrdinalIgnoreCase)))
                {
                    rejected.Add(new(item.SafeFileName, r.SourceUsername, r.SourceFilename, r.DownloadedAtUtc,
                        RejectReason.Manual));
                }
            }
        }

        return rejected;
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, a candidate is rejected on the same user and file
    /// name, or on a matching remote base name from any user.
    /// </summary>
    internal static bool IsRejected(SoulseekFileCandidate candidate, IReadOnlyList<RejectedSource> rejected)
    {
        if (rejected.Count == 0)
        {
            return false;
        }
        string baseName = RejectedSource.RemoteBaseNameOf(candidate.File.Filename);
        return rejected.Any(r =>
            r.Username == candidate.Username &&
                string.Equals(r.Filename, candidate.File.Filename, StringComparison.OrdinalIgnoreCase)
            || string.Equals(r.RemoteBaseName, baseName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// _inFlight is a concurrent dictionary used as a set. The continuation removes each task once
    /// it completes, so DisposeAsync only waits on work that is still running.
    /// </summary>
    private void TrackInFlight(Task task)
    {
        _inFlight[task] = 0;
        _ = task.ContinueWith(
            t => _inFlight.TryRemove(t, out _),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan FdSampleInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Limits how long DisposeAsync waits for in-flight tasks before it disposes the client anyway.
    /// </summary>
    private static readonly TimeSpan InFlightDrainTimeout = TimeSpan.FromSeconds(5);

    public async ValueTask DisposeAsync()
    {
        // _closing is set first so CompleteSessionIfDoneLocked does not stamp cancelled runs as
        // finished during shutdown.
        _closing = true;
        CancelAll();
        _shutdown.Cancel();
        // Releasing the wake semaphores lets loops blocked on them see the cancelled shutdown
        // token and exit.
        _wake.Release();
        _metadataWake.Release();
        try
        {
            await Task.WhenAll(_loop, _metadataLoop, _wishlistLoop);
        }
        catch
        {
        }

        // Claims are released only after the loops stop, so no loop takes a new claim afterwards.
        await ReleaseQueueClaimsAsync();
        try
        {
            await Task.WhenAll(_inFlight.Keys).WaitAsync(InFlightDrainTimeout);
        }
        catch
        {
        }

        // The client is disposed last, because in-flight tasks may still be using it.
        if (_soulseek is not null)
        {
            await _soulseek.DisposeAsync();
        }
    }

    /// <summary>
    /// Two rows match only for the same session object and a non-null file name. Two null file
    /// names never match.
    /// </summary>
    internal static bool TargetsSameFile(UnitRow first, UnitRow second)
    {
        return first.Session == second.Session && first.FileName is not null && first.FileName == second.FileName;
    }

    private void LogWishlistCandidateDetail(long sourceId, string detail)
    {
        LogKey("msg.log.process_one_wishlist_candidate.03", null, [("source_id", sourceId), ("detail", detail)]);
    }

    /// <summary>
    /// Holds the mutable state of one queued entry. Both download and metadata kinds use it.
    /// </summary>
    private sealed class Item
    {
        public required string Id;
        public QueueKind Kind;
        public MetadataJob Job;
        public required SessionContext Session;
        public required PlaylistTrack Track;
        public required string SafeFileName;
        public QueueState State;
        public string? Peer;
        public string? TransferState;
        public string? FileName;
        public string? ReplacesPrefix;
        public string? MetadataMessage;
        private string? _message;
        public double Progress;
        public DateTimeOffset? StartedAtUtc;
        public DateTimeOffset? FinishedAtUtc;
        public CancellationTokenSource? Cts;
        public int Retries;
        public MetadataState Metadata;
        public long? DbTrackId;
        public long? QueueEntryId;
        public long? AliasId;
        public DateTimeOffset? RoundStartedAt;
        public int? TransferFailedQ;
        public bool Restoring;
        public string? WaitCause;
        public string? TargetMark;

        public string? MessageKey { get; private set; }

        public IReadOnlyDictionary<string, object>? MessageArgs { get; private set; }

        /// <summary>
        /// Setting plain text clears the key and arguments, so a stale localised message cannot be
        /// rendered again.
        /// </summary>
        public string? Message
        {
            get => _message;
            set
            {
                _message = value;
                MessageKey = null;
                MessageArgs = null;
            }
        }

        /// <summary>
        /// Stores the rendered text together with its key and arguments, so the message can be
        /// rendered again from the key.
        /// </summary>
        public void SetText((string Key, IReadOnlyDictionary<string, object> Args) text)
        {
            _message = ConsoleText.Render(text.Key, text.Args);
            MessageKey = text.Key;
            MessageArgs = text.Args;
        }

        public DateTimeOffset AddedAtUtc = DateTimeOffset.UtcNow;
        public IReadOnlyList<SoulseekFileCandidate> Candidates = [];
    }

    /// <summary>
    /// Holds the state of one playlist run. Total changes as pool changes add or remove tracks, and
    /// the other counters feed the finish summary.
    /// </summary>
    private sealed class SessionContext
    {
        public required string Directory;
        public required string Name;
        public required QualityFilter Filter;
        public required DownloadIndexService Index;
        public required RejectedSourcesStore Rejected;
        public required SessionInfo Info;
        public int Downloaded;
        public int NotFound;
        public int Skipped;
        public int Total;
        public int TransferFailed;
        public long? DbSessionId;
        /// <summary>
        /// Guards appends to Index from concurrent work.
        /// </summary>
        public readonly object IndexLock = new();
    }

    private sealed record DiskPause(DiskPauseCause Cause, DateTimeOffset SinceUtc, string ItemId, string TargetDirectory);

    internal readonly record struct UnitRow(
        QueueKind Kind,
        QueueState State,
        MetadataState Metadata,
        object Session,
        string FileName);

    private sealed class SearchWithoutNetworkException : Exception
    {
    }

    public sealed partial class PoolHold
    {
        /// <summary>
        /// True when a track still in Busy matches the predicate.
        /// </summary>
        public bool InFlight(Func<PlaylistTrack, bool> match) => Busy.Any(match);
    }
}
