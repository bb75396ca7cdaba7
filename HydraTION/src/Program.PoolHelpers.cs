/*
 * Helpers behind the pool endpoints: they find a session's seeded pool, build track matchers for
 * the entries after a restored one, and pass edit, undo and disable requests to PoolEdit, then
 * turn its outcome into an HTTP result. The in-flight and queued checks test the queue hold with a
 * matcher built from each entry's Spotify id, artist and title; the has-file, still-owed and
 * downloaded-without-file checks read the session catalog and its download index. The options factory makes a new
 * WriteOptions each time it is called, and WritePoolEntry records each one in a shared list. A few
 * small helpers compare queue items, scale warnings and DJing style profiles.
 */
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;
using EvdaVo.HydraTION.Web;

public partial class Program
{
    /// <summary>
    /// Matches the enabled pool entries that follow a restored entry in its pool session; nothing
    /// matches when the restored entry no longer exists.
    /// </summary>
    private static async Task<Func<PlaylistTrack, bool>> RestoredFollowersMatcherAsync(long restoredId, CancellationToken ct)
    {
        using DownloaderDbContext db = OpenDb();
        // The restored entry's session and position fix the range of the follower query below;
        // nothing is written, so tracking is off.
        PoolEntry? restored = await db.PoolEntries.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == restoredId, ct);
        // A missing entry gives a matcher that rejects every track, so callers never have to check
        // for null.
        if (restored is null)
            return _ => false;

        // Followers are in the same session, at a strictly higher position, and not disabled. For
        // example, a restored entry at position 3 takes in positions 4, 5 and so on, but not 3
        // itself. Only the three fields the matchers need are loaded.
        var followers = await db.PoolEntries.AsNoTracking()
            .Where(x => x.PoolSessionId == restored.PoolSessionId
                        && x.Position > restored.Position
                        && x.DisabledAt == null)
            .Select(x => new { x.SpotifyId, x.Artist, x.Title })
            .ToListAsync(ct);
        // The matchers are built eagerly, so the returned delegate no longer needs the context,
        // which is disposed when the method returns.
        List<Func<PlaylistTrack, bool>> matches = followers
            .Select(x => TrackMatcher(x.SpotifyId, x.Artist, x.Title))
            .ToList();
        // With no followers, Any is false for every track.
        return track => matches.Any(match => match(track));
    }

    /// <summary>
    /// Resolves a session name to its directory and its seeded pool session; the error result is set
    /// when either is missing.
    /// </summary>
    private static async Task<(string? Directory, PoolSession? Session, IResult? Error)> ResolveSeededPoolAsync(
        string name, DownloaderDbContext db, CancellationToken ct)
    {
        // An unknown name gives a 404 with localized text and an unknown_session code.
        string? directory = catalog.ResolveDirectory(name);
        if (directory is null)
            return (null, null, Results.NotFound(new
            {
                error = ApiText.Pl("msg.api.unknown_session", null),
                textCode = "unknown_session"
            }));

        // The session is found by the folder key taken from the directory. Only a session with
        // SeededAt set counts, so an unseeded pool is reported as pool_unavailable.
        string key = PoolSeeder.FolderKeyOf(directory);
        PoolSession? session = await db.PoolSessions.AsNoTracking()
            .FirstOrDefaultAsync(s => s.FolderKey == key && s.SeededAt != null, ct);
        if (session is null)
            return (directory, null, Results.NotFound(new { code = "pool_unavailable" }));
        return (directory, session, null);
    }

    /// <summary>
    /// Runs one pool write for a directory, recording every write option it issues.
    /// </summary>
    private static Task<IResult> WritePoolEntry(
        string directory,
        DownloadQueueEngine.PoolHold hold,
        List<PoolEdit.WriteOptions> issued,
        Func<string, string, DownloadQueueEngine.PoolHold, Func<Action<PoolEntry, PoolEdit.Snapshot>?, PoolEdit.WriteOptions>, Task<IResult>> write)
    {
        // Each call to the factory makes its own WriteOptions carrying the given commit callback
        // and adds it to issued, so the caller can see every option the write used.
        return write(directory, PoolSeeder.FolderKeyOf(directory), hold, onCommitted =>
        {
            PoolEdit.WriteOptions options = new() { OnCommitted = onCommitted };
            issued.Add(options);
            return options;
        });
    }

    private static async Task<IResult> EditPoolEntryAsync(
        string name, long id, PoolEntryEdit body, string key, DownloadQueueEngine.PoolHold hold,
        Func<Action<PoolEntry, PoolEdit.Snapshot>?, PoolEdit.WriteOptions> options, CancellationToken ct)
    {
        // Duration goes through ToDuration, and the SetDuration flag is passed alongside it.
        // options(null) attaches no commit callback. Unlike undo, a rename check is also passed.
        PoolEdit.EditResult result = await PoolEdit.EditAsync(
            OpenDb, key, id, body.Title, body.Artist, DurationMs(body.DurationSeconds), body.SetDuration,
            EntryGuardFor(name),
            new PoolEdit.EntryState(e => hold.InFlight(TrackMatcher(e.SpotifyId, e.Artist, e.Title))),
            RenameCheckFor(name),
            options(null),
            ct,
            new PoolEdit.EntryState(e => hold.Queued(TrackMatcher(e.SpotifyId, e.Artist, e.Title))),
            AfterEditFor(name));

        // Conflict passes on the clashing entry's id, title and artist. Every other outcome that
        // is not Ok goes to PoolEditResult.
        switch (result.Outcome)
        {
            case PoolEdit.Outcome.Saved:
                // The key is the lowercased track base name, with a missing artist treated as an
                // empty string.
                return Results.Ok(new
                {
                    changed = true,
                    newVersion = result.NewVersion,
                    previous = result.Previous,
                    current = PoolEdit.SnapshotOf(result.Entry),
                    key = DownloaderPaths.TrackBaseName(result.Entry.Artist ?? "", result.Entry.Title).ToLowerInvariant()
                });
            case PoolEdit.Outcome.DuplicateActive:
                return DuplicateResult(result.Outcome, result.ConflictId, result.ConflictTitle, result.ConflictArtist);
            default:
                return PoolOutcome(result.Outcome, null);
        }
    }

    private static async Task<IResult> UndoPoolEntryAsync(
        string name, long id, PoolEntryUndo body, string key, DownloadQueueEngine.PoolHold hold,
        Func<Action<PoolEntry, PoolEdit.Snapshot>?, PoolEdit.WriteOptions> options, CancellationToken ct)
    {
        // The previous and current snapshots come from the request body, and no rename check is
        // passed.
        PoolEdit.EditResult result = await PoolEdit.UndoEditAsync(
            OpenDb, key, id, body.Previous, body.Current,
            EntryGuardFor(name),
            new PoolEdit.EntryState(e => hold.InFlight(TrackMatcher(e.SpotifyId, e.Artist, e.Title))),
            options(null),
            ct,
            new PoolEdit.EntryState(e => hold.Queued(TrackMatcher(e.SpotifyId, e.Artist, e.Title))),
            AfterEditFor(name));

        switch (result.Outcome)
        {
            case PoolEdit.Outcome.Saved:
                // Unlike an edit, the reply carries only the current snapshot, with no version or
                // key.
                return Results.Ok(new { changed = true, current = PoolEdit.SnapshotOf(result.Entry) });
            case PoolEdit.Outcome.DuplicateActive:
                return DuplicateResult(result.Outcome, result.ConflictId, result.ConflictTitle, result.ConflictArtist);
            default:
                return PoolOutcome(result.Outcome, null);
        }
    }

    /// <summary>
    /// Disables a pool entry; once committed, its track is released from the queue hold.
    /// </summary>
    private static async Task<IResult> DisablePoolEntryAsync(
        string name, long id, string key, DownloadQueueEngine.PoolHold hold,
        Func<Action<PoolEntry, PoolEdit.Snapshot>?, PoolEdit.WriteOptions> options, CancellationToken ct)
    {
        // true asks for the entry to be disabled. The hold release is passed as the commit
        // callback, so a write that does not commit leaves the track held.
        PoolEdit.EditResult result = await PoolEdit.SetDisabledAsync(
            OpenDb, key, id, true,
            EntryGuardFor(name),
            new PoolEdit.EntryState(e => hold.InFlight(TrackMatcher(e.SpotifyId, e.Artist, e.Title))),
            (TimeProvider?)null,
            options((e, _) => hold.Remove(TrackMatcher(e.SpotifyId, e.Artist, e.Title))),
            ct,
            AfterEditFor(name));
        // Conflict has no special case here, so every outcome goes through PoolEditResult.
        return PoolOutcome(result.Outcome, null);
    }

    /// <summary>
    /// Entries that still have a file in the session folder. The session's tracks are read once,
    /// when the state is made, and matched by Spotify id or by title and artist key.
    /// </summary>
    private static PoolEdit.EntryState EntryGuardFor(string name)
    {
        List<SessionTrack> withFile = (catalog.GetSession(name)?.Tracks ?? Array.Empty<SessionTrack>())
            .Where(t => t.FileName != null)
            .ToList();
        return new PoolEdit.EntryState(e => withFile.Any(t => SpotifyEntryMatches(t, e)));
    }

    /// <summary>
    /// Only an entry still owed a download may have its title, artist or duration changed.
    /// </summary>
    private static PoolEdit.EntryState RenameCheckFor(string name)
        => new PoolEdit.EntryState(e => IsRetryable(name, e));

    /// <summary>
    /// Entries that were exported without a file, or are recorded as downloaded in the session
    /// index.
    /// </summary>
    private static PoolEdit.EntryState AfterEditFor(string name)
    {
        List<SessionTrack> exported = (catalog.GetSession(name)?.Tracks ?? Array.Empty<SessionTrack>())
            .Where(t => t.FileName == null && t.ExportedPath != null)
            .ToList();
        string? directory = catalog.ResolveDirectory(name);
        return new PoolEdit.EntryState(e => exported.Any(t => SpotifyEntryMatches(t, e))
            || directory != null
                && new DownloadIndexService(Path.Combine(directory, "index.csv")).ReadDownloaded()
                    .IsDownloaded(e.SpotifyId, e.Artist, e.Title));
    }

    /// <summary>
    /// True when a pool entry is still owed a download: its session lists it as not found with no
    /// file, or it is in a transfer state.
    /// </summary>
    private static bool IsRetryable(string name, PoolEntry e)
    {
        // An unknown session gives an empty list, which leaves the transfer-state check to decide.
        IEnumerable<SessionTrack> missing = (catalog.GetSession(name)?.Tracks ?? Array.Empty<SessionTrack>())
            .Where(t => t.Status == "NotFound" && t.FileName == null);
        // A Spotify id matches only as the last path segment of the URL. For example, "abc"
        // matches ".../abc" but not ".../xabc". Otherwise the title and artist entry keys must be
        // equal.
        if (missing.Any(t =>
                (!string.IsNullOrEmpty(e.SpotifyId) && t.SpotifyUrl.EndsWith("/" + e.SpotifyId, StringComparison.Ordinal))
                || PoolCsv.EntryKey(t.Title, t.Artist) == PoolCsv.EntryKey(e.Title, e.Artist)))
            return true;

        using DownloaderDbContext db = OpenDb();
        // The database is opened only when no missing session track matched.
        return PoolTransferStates.InState(db, e);
    }

    /// <summary>
    /// A queue item is active when it belongs to this directory and its state is not final.
    /// </summary>
    private static bool IsActiveIn(QueueItemSnapshot item, string directory)
        => item.SessionDirectory == directory && !item.State.IsFinal();

    /// <summary>
    /// The record copy leaves the original warning unchanged.
    /// </summary>
    private static ScaleWarning WithFile(ScaleWarning warning, string file)
        => warning with { File = file };

    /// <summary>
    /// Two profiles count as the same when their identity keys are equal.
    /// </summary>
    private static bool SameProfile(DjingStyleProfile profile, DjingStyleProfile incoming)
        => profile.IdentityKey() == incoming.IdentityKey();

    /// <summary>
    /// Puts the incoming profile in place of the one at <paramref name="at"/>, keeping that one's
    /// default flag.
    /// </summary>
    private static IEnumerable<DjingStyleProfile> ReplaceProfileAt(
        IEnumerable<DjingStyleProfile> profiles, DjingStyleProfile incoming, int at)
        => profiles.Select((p, i) => i != at ? p : incoming with { IsDefault = p.IsDefault });
}
