/*
 * Applies user changes to the tracks of one seeded pool session and reports each result as an
 * Outcome value rather than throwing for expected refusals. Every public write opens its own
 * context through BeginAsync under a Serializable transaction and finds the seeded session by
 * folder key. It then runs Refusal and duplicate checks against rows read inside that transaction,
 * mutates the tracked entry and finishes through CommitAsync, which saves, commits and then
 * notifies WriteOptions. Any early return leaves the transaction uncommitted, so disposing it
 * discards the attempt. EditAsync hands back a Snapshot that UndoEditAsync later restores, while
 * ExportRowsAsync only reads through a context the caller owns.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Data;

/// <summary>
/// Metadata identified by a stable entry + definition version. Every write operation follows the
/// same pattern: begin a Serializable transaction, read-validate-write inside it, then COMMIT.
/// There is no upfront read-only phase, so nothing stale is ever committed.
/// </summary>
public static class PoolEdit
{
    /// <summary>
    /// Supplied by the caller to classify an entry's file, upload, queue or failure state; this
    /// class never computes those states itself, it only asks them in the order Refusal fixes.
    /// </summary>
    public delegate bool EntryState(PoolEntry entry);

    /// <summary>
    /// Only Saved means a transaction was committed; every other value is returned before
    /// CommitAsync runs, so nothing from that attempt is written.
    /// </summary>
    public enum Outcome
    {
        Saved,
        NoChange,
        NotFound,
        Disabled,
        Downloaded,
        InProgress,
        NotEditable,
        Stale,
        DuplicateActive,
        DuplicateDisabled,
        MissingTitle,
        NotAllowed,
        /// <summary>The entry already has a queue item waiting to be matched — the line would keep
        /// its old text and the copy could never be displayed, so no edit is allowed.</summary>
        Queued,
        /// <summary>The file is on disk (download moved it out) but its database row is still
        /// pending — the identity fields are fixed and the next sync-back refresh rejects edits.</summary>
        DownloadedNoFile,
    }

    /// <summary>Seam points for the commit-race tests.</summary>
    public sealed class WriteOptions
    {
        /// <summary>Invoked with the transaction still open after SaveChanges succeeds;
        /// throwing here simulates a COMMIT failure (commit/lock contention).</summary>
        public Func<DownloaderDbContext, Task>? BeforeCommitForTest { get; init; }

        /// <summary>Invoked right after the transaction commits.</summary>
        public Func<Task>? AfterCommitForTest { get; init; }

        /// <summary>Fires once the edit's transaction has committed — where the queue
        /// reconciliation runs. Not invoked for idempotent no-changes, refusals or saves that
        /// hit a duplicate.</summary>
        public Action<PoolEntry, Snapshot?>? OnCommitted { get; init; }

        /// <summary>Whether the edit reached its transaction commit. After a commit failure the
        /// database may already have committed; callers use this to decide whether the UI value
        /// still describes the row (definition versioning keeps that safe regardless).</summary>
        public bool Committed { get; private set; }

        /// <summary>
        /// Called only from CommitAsync once the commit has returned; Committed is set before the
        /// callback so a throwing callback still leaves it true.
        /// </summary>
        internal void MarkCommitted(PoolEntry entry, Snapshot? before)
        {
            Committed = true;
            OnCommitted?.Invoke(entry, before);
        }
    }

    /// <summary>
    /// Identity state: Title and Artist are the request/upload identity, so edits to them produce
    /// a new <see cref="DefinitionVersion"/>. RepairOpen is captured as well so an undo can
    /// restore it.
    /// </summary>
    public sealed record Snapshot(
        string Title,
        string? Artist,
        int? DurationMs,
        bool TitleEdited,
        bool ArtistEdited,
        bool DurationEdited,
        int DefinitionVersion,
        bool RepairOpen = false);

    /// <summary>
    /// VersionAfter, Entry, Previous and NewVersion are filled only for Saved; the Conflict fields
    /// are filled only for DuplicateActive and describe the enabled row that already holds the same
    /// key.
    /// </summary>
    public sealed record EditResult(
        Outcome Outcome,
        int VersionAfter = 0,
        PoolEntry? Entry = null,
        Snapshot? Previous = null,
        bool NewVersion = false,
        long? ConflictId = null,
        string? ConflictTitle = null,
        string? ConflictArtist = null);

    /// <summary>
    /// For a duplicate, EntryId and the Existing fields describe the matching row; for Saved,
    /// EntryId is the new row's id, read after SaveChanges has run.
    /// </summary>
    public sealed record AddResult(
        Outcome Outcome,
        long? EntryId = null,
        string? ExistingTitle = null,
        string? ExistingArtist = null,
        PoolEntry? Entry = null);

    // Server-side cleaning lives in IncomingNameCleaner (PATCH/duplicate/manual share it with
    // the ingress path); these remain as the pool-edit surface for existing callers and tests.
    public static string CleanTitle(string value) => IncomingNameCleaner.Clean(value, 180);

    public static string CleanArtist(string value) => IncomingNameCleaner.Clean(value, 80);

    /// <summary>
    /// Captures every field that UndoEditAsync writes back; being a record, two snapshots compare
    /// by value, which the undo staleness check relies on.
    /// </summary>
    public static Snapshot SnapshotOf(PoolEntry e) => new(
        e.Title, e.Artist, e.DurationMs,
        e.TitleEdited, e.ArtistEdited, e.DurationEdited,
        e.DefinitionVersion, e.RepairOpen);

    /// <summary>Transaction begin with a bounded import wait; not committed yet, so a timeout can
    /// simply retry the whole attempt.</summary>
    private static async Task<(DownloaderDbContext Db, IDbContextTransaction Tx, PoolSession? Session)> BeginAsync(
        Func<DownloaderDbContext> newDb,
        string folderKey,
        CancellationToken ct)
    {
        // The context and transaction are returned to the caller, which owns them and disposes
        // both with await using when the operation ends, committed or not.
        var db = newDb();
        IDbContextTransaction? tx = null;
        try
        {
            // Runs before the transaction begins, so whatever wait it sets up never happens with a
            // transaction already open.
            await PoolImport.ApplyImportTimeoutAsync(db, ct);
            tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
            // Read inside the transaction; a session that exists but has no SeededAt is treated
            // exactly like a missing one, so every caller answers NotFound.
            var session = await db.PoolSessions.FirstOrDefaultAsync(s => s.FolderKey == folderKey && s.SeededAt != null, ct);
            return (db, tx, session);
        }
        catch
        {
            if (tx is not null) await tx.DisposeAsync();
            await db.DisposeAsync();
            throw;
        }
    }

    /// <summary>SaveChanges + COMMIT; sets Committed once the commit went through, so the caller
    /// knows the row is durable even when the after-commit seam fails afterwards.</summary>
    private static async Task CommitAsync(
        DownloaderDbContext db,
        IDbContextTransaction tx,
        PoolEntry entry,
        WriteOptions? options,
        CancellationToken ct,
        Snapshot? before = null)
    {
        // Writes inside the still-open transaction; if this or the commit throws, Committed stays
        // false and disposal rolls the attempt back.
        await db.SaveChangesAsync(ct);
        if (options?.BeforeCommitForTest is not null)
            await options.BeforeCommitForTest(db);
        // Commits through the underlying DbTransaction; only after this returns does the change
        // count as durable.
        await tx.GetDbTransaction().CommitAsync(ct);
        // Committed: the queue reconciles now; only a value change reaches the callback
        // (idempotent no-changes / duplicates never get here).
        options?.MarkCommitted(entry, before);
        // Runs after MarkCommitted, so an exception here reaches the caller while Committed
        // already reports true.
        if (options?.AfterCommitForTest is not null)
            await options.AfterCommitForTest();
    }

    /// <summary>Precedence: disabled first (changes are rejected), then a real download resolution,
    /// then an upload still running, then a track (index entry) already queued but not yet matched.</summary>
    private static Outcome? Refusal(PoolEntry e, EntryState hasFile, EntryState inFlight,
        EntryState? queued = null, EntryState? noFile = null)
    {
        // Order decides the answer when several states hold: a disabled entry that also has a file
        // reports Disabled, a downloaded one that is also in flight reports Downloaded. A null
        // queued or noFile delegate skips that check.
        if (e.DisabledAt is not null) return Outcome.Disabled;
        if (hasFile(e)) return Outcome.Downloaded;
        if (noFile is not null && noFile(e)) return Outcome.DownloadedNoFile;
        if (inFlight(e)) return Outcome.InProgress;
        if (queued is not null && queued(e)) return Outcome.Queued;
        return null;
    }

    /// <summary>
    /// Loads every enabled entry of the session except the one being changed, ordered by Position,
    /// and compares keys in memory because PoolCsv.EntryKey runs in C#; the returned match is the
    /// lowest-positioned one, and the load grows with pool size.
    /// </summary>
    private static async Task<PoolEntry?> ActiveEqualAsync(
        DownloaderDbContext db, long sessionId, string title, string? artist, long except, CancellationToken ct)
    {
        var key = PoolCsv.EntryKey(title, artist);
        var all = await db.PoolEntries
            .Where(e => e.PoolSessionId == sessionId && e.DisabledAt == null && e.Id != except)
            .OrderBy(e => e.Position)
            .ToListAsync(ct);
        return all.FirstOrDefault(e => PoolCsv.EntryKey(e.Title, e.Artist) == key);
    }
    /// <summary>Edit one track's metadata in place: refuse if a download or in-flight upload
    /// raced it, and de-duplicate against active rows.</summary>
    public static async Task<EditResult> EditAsync(
        Func<DownloaderDbContext> newDb,
        string folderKey,
        long entryId,
        string? title,
        string? artist,
        int? durationMs,
        bool setDuration,
        EntryState hasFile,
        EntryState inFlight,
        EntryState failed,
        WriteOptions? options = null,
        CancellationToken ct = default,
        EntryState? queued = null,
        EntryState? noFile = null)
    {
        var (db, tx, session) = await BeginAsync(newDb, folderKey, ct);
        await using var _ = db;
        await using var __ = tx;

        // The entry must belong to the seeded session; an id from another session, or any id when
        // no seeded session exists, gives NotFound.
        var entry = session is null
            ? null
            : await db.PoolEntries.FirstOrDefaultAsync(x => x.Id == entryId && x.PoolSessionId == session.Id, ct);
        if (entry is null) return new EditResult(Outcome.NotFound);

        // Refusal runs before the editability check, so a disabled entry that is not failed
        // reports Disabled rather than NotEditable.
        var refusal = Refusal(entry, hasFile, inFlight, queued, noFile);
        if (refusal is not null) return new EditResult(refusal.Value);

        // Only a failed entry or one whose repair is still open may be edited.
        var wasFailed = failed(entry);
        if (!wasFailed && !entry.RepairOpen) return new EditResult(Outcome.NotEditable);

        // A null title or artist means leave that field alone; cleaning happens inside the
        // transaction here, and an empty cleaned title is rejected while an empty cleaned artist
        // later clears the artist.
        var newTitle = title is null ? null : CleanTitle(title);
        var newArtist = artist is null ? null : CleanArtist(artist);
        if (newTitle is not null && newTitle.Length == 0) return new EditResult(Outcome.MissingTitle);

        var titleChanged = newTitle is not null && newTitle != entry.Title;
        // A stored null artist compares as "", so sending an empty artist for an entry without one
        // counts as no change.
        var artistChanged = newArtist is not null && newArtist != (entry.Artist ?? "");
        // Duration is considered only when setDuration is true; setDuration true with a null
        // durationMs clears a stored duration.
        var durationChanged = setDuration && durationMs != entry.DurationMs;

        // Returned without committing, so options.Committed stays false and OnCommitted does not
        // fire.
        if (!titleChanged && !artistChanged && !durationChanged)
            return new EditResult(Outcome.NoChange);

        var finalTitle = titleChanged ? newTitle! : entry.Title;
        // Example: entry artist "X", request artist "" gives artistChanged true and finalArtist
        // null, so the artist is removed rather than stored empty.
        var finalArtist = artistChanged ? (newArtist!.Length == 0 ? null : newArtist) : entry.Artist;
        // The duplicate search runs only when title or artist changed; a duration-only edit cannot
        // create a key collision and skips the query.
        if ((titleChanged || artistChanged) &&
            await ActiveEqualAsync(db, session!.Id, finalTitle, finalArtist, entry.Id, ct) is { } other)
        {
            return new EditResult(Outcome.DuplicateActive, 0, null, null, false, other.Id, other.Title, other.Artist);
        }

        // Taken before any field is touched; it becomes Previous in the result and is what
        // UndoEditAsync later restores.
        var previous = SnapshotOf(entry);

        // The import key no longer matches what the user sees, so a status-freshness sync-back
        // can no longer prove this row is the one Spotify added. Pin the key before changing the
        // identity; only a spotify playlist row is affected (CSV entries have no Spotify id).
        if (entry.Source == "spotify" && entry.SpotifyId is null && entry.MergeKey is null)
            entry.MergeKey = DownloaderPaths.TrackBaseName(entry.Artist ?? "", entry.Title);

        // Edited flags are only ever set to true here; clearing them happens solely through an
        // undo that restores an earlier snapshot.
        if (titleChanged)
        {
            entry.Title = finalTitle;
            entry.TitleEdited = true;
        }
        if (artistChanged)
        {
            entry.Artist = finalArtist;
            entry.ArtistEdited = true;
        }
        if (durationChanged)
        {
            entry.DurationMs = durationMs;
            entry.DurationEdited = true;
        }

        // A request/upload identity (title or artist) change starts a new definition; the old
        // one can no longer be claimed, downloaded, succeeded or failed.
        var newVersion = PoolCsv.EntryKey(entry.Title, entry.Artist) != PoolCsv.EntryKey(previous.Title, previous.Artist);
        // The version follows the computed key, not raw text: if title or artist changed but
        // EntryKey still yields the same value, the version stays; otherwise it moves, say, from 3
        // to 4.
        if (newVersion) entry.DefinitionVersion++;

        // Editing closes nothing by itself; if the entry was failed, reopen the repair window
        // (the delayed delete and private results then require fresh proof against this version).
        if (wasFailed) entry.RepairOpen = true;

        // The pre-edit snapshot is passed so OnCommitted receives both the new row and what it
        // replaced.
        await CommitAsync(db, tx, entry, options, ct, previous);

        // MergeKey stays frozen at import even when the displayed text changes: the metadata
        // status poller keeps matching new Spotify playlist rows against the same import
        // identity, so a user edit must not break that link or reset the status.
        return new EditResult(Outcome.Saved, entry.DefinitionVersion, entry, previous, newVersion);
    }
    /// <summary>
    /// Revert an edit: restore the previous snapshot while the row still matches the expected
    /// state. Same transaction pattern as <see cref="EditAsync"/>; a download/upload race the
    /// edit failed to see is refused here.
    /// </summary>
    public static async Task<EditResult> UndoEditAsync(
        Func<DownloaderDbContext> newDb,
        string folderKey,
        long entryId,
        Snapshot previous,
        Snapshot expectedNow,
        EntryState hasFile,
        EntryState inFlight,
        WriteOptions? options = null,
        CancellationToken ct = default,
        EntryState? queued = null,
        EntryState? noFile = null)
    {
        // Runs the same begin, lookup and refusal sequence as EditAsync, so an undo is checked
        // against fresh rows inside its own transaction.
        var (db, tx, session) = await BeginAsync(newDb, folderKey, ct);
        await using var _ = db;
        await using var __ = tx;

        var entry = session is null
            ? null
            : await db.PoolEntries.FirstOrDefaultAsync(x => x.Id == entryId && x.PoolSessionId == session.Id, ct);
        if (entry is null) return new EditResult(Outcome.NotFound);

        var refusal = Refusal(entry, hasFile, inFlight, queued, noFile);
        if (refusal is not null) return new EditResult(refusal.Value);

        // Every field except RepairOpen must equal expectedNow; any later edit, undo or version
        // bump by someone else makes the row differ and yields Stale.
        var before = SnapshotOf(entry);
        // Repair-open is tab-local state, not part of the undo staleness check.
        if (before with { RepairOpen = expectedNow.RepairOpen } != expectedNow)
            return new EditResult(Outcome.Stale);
        // The restored identity must be what a fresh seed would compute for it (duration is no
        // part of the definition key, so compare title and artist under the cleaning rules);
        // otherwise committing self-dedup or the import parse could silently shift the identity.
        if ((previous.DefinitionVersion != before.DefinitionVersion &&
                previous.DefinitionVersion != before.DefinitionVersion - 1) ||
            previous.Title.Length == 0 ||
            CleanTitle(previous.Title) != previous.Title ||
            (previous.Artist is not null && CleanArtist(previous.Artist) != previous.Artist))
        {
            // Allowed only when previous.DefinitionVersion is the current version or one below it:
            // with the row at 5, a snapshot at 5 or 4 passes, one at 3 gives NotAllowed, as do an
            // empty title or text not already in cleaned form.
            return new EditResult(Outcome.NotAllowed);
        }

        // Checked even when the identity is unchanged, because another row may have taken this
        // title and artist since the edit.
        if (await ActiveEqualAsync(db, session!.Id, previous.Title, previous.Artist, entry.Id, ct) is { } other)
            return new EditResult(Outcome.DuplicateActive, 0, null, null, false, other.Id, other.Title, other.Artist);

        // Back to the previous values: restores the original identity exactly (MergeKey is not
        // touched, so no import-link decision changes).
        entry.Title = previous.Title;
        // Every field comes from the snapshot, including RepairOpen, so a repair window the edit
        // opened closes again when the snapshot had it closed.
        entry.Artist = previous.Artist;
        entry.DurationMs = previous.DurationMs;
        entry.TitleEdited = previous.TitleEdited;
        entry.ArtistEdited = previous.ArtistEdited;
        entry.DurationEdited = previous.DurationEdited;
        // The version can move back down, for example from 5 to 4, which re-targets the entry to
        // its earlier definition.
        entry.DefinitionVersion = previous.DefinitionVersion;
        entry.RepairOpen = previous.RepairOpen;

        // The pre-undo state is handed to OnCommitted, mirroring how EditAsync passes its own
        // pre-edit snapshot.
        await CommitAsync(db, tx, entry, options, ct, before);

        // Previous here is the state just undone, not the snapshot that was restored.
        return new EditResult(Outcome.Saved, entry.DefinitionVersion, entry, before);
    }

    /// <summary>Disable or re-enable one track; re-enable de-dups against active rows; toggles do
    /// not reset repair state (an explicit, separate action).</summary>
    public static async Task<EditResult> SetDisabledAsync(
        Func<DownloaderDbContext> newDb,
        string folderKey,
        long entryId,
        bool disabled,
        EntryState hasFile,
        EntryState inFlight,
        TimeProvider? time = null,
        WriteOptions? options = null,
        CancellationToken ct = default,
        EntryState? noFile = null)
    {
        var (db, tx, session) = await BeginAsync(newDb, folderKey, ct);
        await using var _ = db;
        await using var __ = tx;

        var entry = session is null
            ? null
            : await db.PoolEntries.FirstOrDefaultAsync(x => x.Id == entryId && x.PoolSessionId == session.Id, ct);
        if (entry is null) return new EditResult(Outcome.NotFound);

        // Disabling is idempotent and race-checked; queued is passed as null, so a queued entry
        // may still be disabled.
        if (disabled)
        {
            if (entry.DisabledAt is not null) return new EditResult(Outcome.NoChange);
            // A download/upload still marks the row enabled, so re-check the race first.
            if (Refusal(entry, hasFile, inFlight, null, noFile) is { } refusal)
                return new EditResult(refusal);
            // Taken from the supplied TimeProvider when given, which lets a fixed clock drive the
            // stored timestamp.
            entry.DisabledAt = (time ?? TimeProvider.System).GetUtcNow();
        }
        else
        {
            // Re-enabling skips Refusal entirely and only checks that no other enabled row already
            // holds the same key.
            if (entry.DisabledAt is null) return new EditResult(Outcome.NoChange);
            if (await ActiveEqualAsync(db, session!.Id, entry.Title, entry.Artist, entry.Id, ct) is { } other)
                return new EditResult(Outcome.DuplicateActive, 0, null, null, false, other.Id, other.Title, other.Artist);
            entry.DisabledAt = null;
        }

        // No snapshot is passed, so OnCommitted receives null for disable and enable toggles.
        await CommitAsync(db, tx, entry, options, ct);
        // DefinitionVersion is returned unchanged; toggling never affects the identity or its
        // version.
        return new EditResult(Outcome.Saved, entry.DefinitionVersion, entry);
    }

    /// <summary>Add one track as a new pool entry (the add form and the repair editor's Add tab);
    /// the add path's cleaning, trimming and duplicate resolution, shared with the incoming
    /// ingress path so both produce identical rows for identical inputs.</summary>
    public static Task<AddResult> AddManualAsync(
        Func<DownloaderDbContext> newDb,
        string folderKey,
        string? title,
        string? artist,
        int? durationMs,
        TimeProvider? time = null,
        WriteOptions? options = null,
        CancellationToken ct = default)
        => AddCoreAsync(newDb, folderKey, null, title, artist, durationMs, time, options, ct);

    /// <summary>Duplicate one track as a new manual entry at the end of the pool. The caller
    /// resolves the original's title/artist/duration server-side (upload-sanitized), so hidden
    /// upstream text survives intact — the original row is never touched.</summary>
    public static Task<AddResult> DuplicateAsync(
        Func<DownloaderDbContext> newDb,
        string folderKey,
        long originalId,
        string? title,
        string? artist,
        int? durationMs,
        TimeProvider? time = null,
        WriteOptions? options = null,
        CancellationToken ct = default)
        => AddCoreAsync(newDb, folderKey, originalId, title, artist, durationMs, time, options, ct);

    /// <summary>Shared add/duplicate write: validation, position and duplicate resolution,
    /// insert, single commit.</summary>
    private static async Task<AddResult> AddCoreAsync(
        Func<DownloaderDbContext> newDb,
        string folderKey,
        long? originalId,
        string? title,
        string? artist,
        int? durationMs,
        TimeProvider? time,
        WriteOptions? options,
        CancellationToken ct)
    {
        // Cleaning and the title check run before any context is created, so MissingTitle returns
        // without opening a transaction.
        var cleanTitle = CleanTitle(title!);
        if (cleanTitle.Length == 0) return new AddResult(Outcome.MissingTitle);
        var cleanArtist = CleanArtist(artist!);
        // An artist that cleans to empty is stored as null, matching how EditAsync clears an
        // artist.
        var newArtist = cleanArtist is { Length: > 0 } ? cleanArtist : null;

        var (db, tx, session) = await BeginAsync(newDb, folderKey, ct);
        await using var _ = db;
        await using var __ = tx;
        if (session is null) return new AddResult(Outcome.NotFound);

        // Loads all entries, disabled ones included, because both the duplicate search and the
        // next position must see every row.
        var all = await db.PoolEntries.Where(e => e.PoolSessionId == session.Id)
            .OrderBy(e => e.Position)
            .ToListAsync(ct);
        // For DuplicateAsync the original must still exist in this session; its id is used only
        // for this check and the original row is never modified.
        if (originalId is { } oid && all.All(e => e.Id != oid))
            return new AddResult(Outcome.NotFound);
        var key = PoolCsv.EntryKey(cleanTitle, newArtist);
        var list = all.Where(e => PoolCsv.EntryKey(e.Title, e.Artist) == key).ToList();
        // An enabled match wins over a disabled one: if a disabled and an enabled row share the
        // key, the result is DuplicateActive with the enabled row's id.
        var match = list.FirstOrDefault(e => e.DisabledAt is null) ?? list.FirstOrDefault();
        if (match is not null)
        {
            return new AddResult(
                match.DisabledAt is null ? Outcome.DuplicateActive : Outcome.DuplicateDisabled,
                match.Id,
                match.Title,
                match.Artist);
        }

        // The new row goes after the highest position, disabled rows included; an empty pool gives
        // position 1, a pool whose highest is 12 gives 13.
        var maxPosition = all.Count == 0 ? 0 : all.Max(e => e.Position);
        var entry = new PoolEntry
        {
            PoolSessionId = session.Id,
            Position = maxPosition + 1,
            Title = cleanTitle,
            Artist = newArtist,
            DurationMs = durationMs,
            Source = "manual",
            AddedAt = (time ?? TimeProvider.System).GetUtcNow(),
        };
        db.PoolEntries.Add(entry);

        // Committed without a snapshot, so OnCommitted receives the new entry and null.
        await CommitAsync(db, tx, entry, options, ct);
        return new AddResult(Outcome.Saved, entry.Id, null, null, entry);
    }

    /// <summary>CSV export uses the CURRENT display values and enabled rows only.</summary>
    public static async Task<IReadOnlyList<PoolCsv.Row>?> ExportRowsAsync(
        DownloaderDbContext db, string folderKey, CancellationToken ct = default)
    {
        // Uses the caller's context without a transaction, and AsNoTracking keeps the read from
        // adding anything to that context's tracked state.
        var session = await db.PoolSessions.AsNoTracking()
            .FirstOrDefaultAsync(s => s.FolderKey == folderKey && s.SeededAt != null, ct);
        // Null tells the caller the folder has no seeded session, distinct from an empty list for
        // a seeded pool with no enabled rows.
        if (session is null) return null;
        // A null artist becomes "" and milliseconds become a TimeSpan, so 215000 ms exports as 3
        // minutes 35 seconds and a missing duration stays null.
        return await db.PoolEntries.AsNoTracking()
            .Where(e => e.PoolSessionId == session.Id && e.DisabledAt == null)
            .OrderBy(e => e.Position)
            .Select(e => new PoolCsv.Row(
                e.Title,
                e.Artist ?? "",
                e.DurationMs != null ? (TimeSpan?)TimeSpan.FromMilliseconds(e.DurationMs.Value) : null,
                null,
                null))
            .ToListAsync(ct);
    }
}
