/*
 * Keeps each session's per-track review decisions as rows with a primary and an alternative slot,
 * and answers questions about the audio files on disk from those rows. Decisions and downloads
 * first run a once-per-session migration. It seeds rows from file state codes, sidecar mirrors and
 * the queue, then writes a marker file. Writers take a per-directory gate, change a row through
 * the state store, and then rewrite the primary row's sidecar mirror. Readers match each file of a
 * track against the two rows, and fall back to the sidecar only when no primary row exists.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Services;

/// The session's review state, kept in one table. The audio files on disk and
/// the scalar mirror in the sidecars follow the database.
public sealed class SessionReview(Func<DownloaderDbContext> newDb, TimeProvider? time = null)
{
    /// <summary>
    /// IsMigrated checks for this file. EnsureMigrated writes it last, so a session without it is
    /// migrated again on the next call.
    /// </summary>
    public const string MarkerFileName = ".hydration-review.json";
    /// <summary>
    /// A subdirectory of the session. Rows for files kept there store this name, a forward slash
    /// and the file name, as AlternativeName builds them.
    /// </summary>
    public const string AlternativeDirectoryName = "_zamiennik";
    /// <summary>
    /// PartPath appends this after an eight-character random hex tag, and PartFilesOf finds
    /// in-progress files by it.
    /// </summary>
    public const string PartSuffix = ".hydration-part";

    /// One gate per session directory.
    private static readonly ConcurrentDictionary<string, object> Gates = new(StringComparer.Ordinal);
    /// <summary>
    /// Session-and-file keys already reported as NameDiffers, so Effective raises that notice at
    /// most once per file per process, however often the track is evaluated.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> Reported = new(StringComparer.Ordinal);

    /// <summary>
    /// A static observer shared by every instance. Report calls it and swallows anything it throws.
    /// </summary>
    public static Action<ReviewNotice>? Notice { get; set; }

    private readonly Func<DownloaderDbContext> _newDb = newDb;
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    /// <summary>
    /// Built from the same context factory and clock, so the store and the migration code work on
    /// the same database.
    /// </summary>
    private readonly TrackStateStore _store = new(newDb, time ?? TimeProvider.System);

    /// <summary>
    /// Each call of the factory opens a fresh context on the given database file and configures its
    /// connection before use. Callers dispose it.
    /// </summary>
    public SessionReview(string databasePath, TimeProvider? time = null)
        : this(() => { var db = new DownloaderDbContext(databasePath); db.ConfigureConnection(); return db; }, time) { }

    public static bool IsMigrated(string directory) =>
        File.Exists(Path.Combine(directory, MarkerFileName));

    public static string AlternativeDirectory(string directory) =>
        Path.Combine(directory, AlternativeDirectoryName);

    /// The name of a file kept in the alternative directory, as its row
    /// records it.
    public static string AlternativeName(string fileName) => AlternativeDirectoryName + "/" + fileName;

    /// <summary>
    /// True when the file's immediate parent folder has the alternative name, compared
    /// case-insensitively, at any depth. A relative path is first resolved against the current
    /// directory.
    /// </summary>
    public static bool IsInAlternativeDirectory(string path) =>
        !string.IsNullOrEmpty(path)
            && string.Equals(Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(path))),
                AlternativeDirectoryName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A row belongs to the alternative directory when its path starts with that name and a forward
    /// slash. The comparison is ordinal, so case-sensitive. A null row or a null path is not such a
    /// row.
    /// </summary>
    private static bool IsAlternativeRow(SessionTrackState? row) =>
        row?.RelativePath?.StartsWith(AlternativeDirectoryName + "/", StringComparison.Ordinal) == true;

    /// <summary>
    /// The prefix and slash are cut off, and the rest is joined to the alternative directory. A row
    /// outside that directory yields null, and callers then search the session directory instead.
    /// </summary>
    private static string? AlternativeRowPath(string directory, SessionTrackState? row) =>
        IsAlternativeRow(row)
            ? Path.Combine(AlternativeDirectory(directory), row!.RelativePath![(AlternativeDirectoryName.Length + 1)..])
            : null;

    /// A decided copy. Pending stays off the export on purpose.
    public static bool IsExportableState(string state) =>
        state is TrackReviewState.Accepted or "kept_bad";

    /// The session pin of a release's key in the review: the queue's Add time and
    /// the released file name.
    public static string AttemptKey(DateTimeOffset addedAtUtc, string trackBaseName) =>
        string.Create(CultureInfo.InvariantCulture, $"q{addedAtUtc.UtcTicks}:{AudioRemoval.LockKey(trackBaseName)}");

    /// Sync what is on disk now, write the decisions that were still ours back
    /// into those files, and answer with the review.
    public IReadOnlyList<AudioReview> Sync(
        string directory, IReadOnlyList<string> audioPaths,
        Func<string, TrackMetadata?>? readSidecar = null)
    {
        // Migration comes first so that rows exist before reconciliation, which runs only on
        // migrated sessions. Peek then answers from the updated rows without writing.
        EnsureMigrated(directory);
        Reconcile(directory, audioPaths, readSidecar ?? TrackMetadata.ReadAsStored);
        return Peek(directory, audioPaths, readSidecar);
    }

    public IReadOnlyList<AudioReview> Sync(string directory)
    {
        // A missing directory gives an empty review, with no migration and no database access.
        if (!Directory.Exists(directory))
            return [];

        // Only non-empty audio files directly in the session directory are synced. The alternative
        // subdirectory and zero-length leftovers stay out.
        return Sync(directory,
            Directory.EnumerateFiles(directory).Where(AudioFiles.LooksLikeAudio).Where(f => new FileInfo(f).Length > 0L).ToList(),
            null);
    }

    /// <summary>
    /// Every call yields a new name: "A - B.m4a" becomes "A - B.m4a.", eight hex digits and the
    /// part suffix. Concurrent writers of one target therefore don't share a part file.
    /// </summary>
    public static string PartPath(string finalPath) =>
        finalPath + "." + Guid.NewGuid().ToString("N")[..8] + PartSuffix;

    public static IReadOnlyList<string> PartFilesOf(string directory, string trackBaseName)
    {
        if (!Directory.Exists(directory))
            return [];

        // Three extension strips undo PartPath. "A - B.m4a.<tag><suffix>" loses the suffix, then
        // the tag, then ".m4a", which leaves "A - B" to compare by lock key.
        var wanted = AudioRemoval.LockKey(trackBaseName);
        return Directory.EnumerateFiles(directory, "*" + PartSuffix)
            .Where(f => AudioRemoval.LockKey(Path.GetFileNameWithoutExtension(
                Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(f)))) == wanted)
            .ToList();
    }

    /// The review of <paramref name="audioPaths"/> as it is, with no disk scan,
    /// no database writes and no directory creation.
    public IReadOnlyList<AudioReview> Peek(
        string directory, IReadOnlyList<string> audioPaths,
        Func<string, TrackMetadata?>? readSidecar = null)
    {
        // Empty input returns before any database read.
        if (audioPaths.Count == 0)
            return [];

        var session = SessionName(directory);
        // Rows are keyed by track name and slot. The groups below use lock keys, so a row serves a
        // group only when its TrackBaseName equals that key.
        var rows = _store.ForSession(session).ToDictionary(r => (r.TrackBaseName, r.Slot));
        // Migration status decides how Evaluate rates files that no row claims.
        var migrated = IsMigrated(directory);
        var result = new List<AudioReview>(audioPaths.Count);

        // Files are grouped by track lock key, and each group is judged against its own two rows.
        // Results follow the order in which each track first appears in the input.
        foreach (var group in audioPaths.Select(Info).GroupBy(f => f.Key))
        {
            var primary = rows.GetValueOrDefault((group.Key, TrackSlot.Primary));
            // The mirror speaks for a track the reader has never decided on. A
            // decided track is the database's question: a sidecar that lags it
            // must not change the answer to an export.
            var mirror = primary is null
                ? ReadMirror(directory, group.First().BaseName, readSidecar ?? TrackMetadata.ReadAsStored)
                : null;

            result.AddRange(Evaluate(
                    session, [.. group], primary, rows.GetValueOrDefault((group.Key, TrackSlot.Alternative)), mirror, migrated)
                .Select(e => e.ToReview()));
        }

        return result;
    }

    /// <summary>
    /// Pairs each file of the track with its review. With includeEmpty, zero-length files are
    /// answered too, which IsExportable relies on.
    /// </summary>
    public IReadOnlyList<(string Path, AudioReview Review)> ForTrack(
        string directory, string trackBaseName, bool includeEmpty = false)
    {
        if (!Directory.Exists(directory))
            return [];

        return EvaluateTrack(directory, trackBaseName, includeEmpty)
            .Select(e => (e.File.Path, e.ToReview()))
            .ToList();
    }

    /// Files kept in the alternative directory, awaiting a decision of their
    /// own.
    public IReadOnlyList<WaitingAlternative> Alternatives(string directory)
    {
        var dir = AlternativeDirectory(directory);
        if (!Directory.Exists(dir))
            return [];

        // A file claimed by its row carries the row's state; without a claim
        // `pending` is all it says.
        var rows = _store.ForSession(SessionName(directory))
            .Where(r => r.Slot == TrackSlot.Alternative && IsAlternativeRow(r))
            .ToDictionary(r => r.TrackBaseName);

        // Only audio files directly in the alternative directory are listed. Zero-length ones are
        // dropped, and one entry per track comes back, sorted ordinally by file name.
        return Directory.EnumerateFiles(dir).Where(AudioFiles.LooksLikeAudio)
            .Select(Info)
            .Where(f => f.Length > 0L)
            .GroupBy(f => f.Key)
            .Select(group =>
            {
                var row = rows.GetValueOrDefault(group.Key);
                // A file is claimed when its name, prefixed with the alternative directory, has
                // the row's lock key. An unclaimed file reports pending whatever the row says.
                var claimed = group.FirstOrDefault(f => row is not null
                    && AudioRemoval.LockKey(AlternativeName(f.Name)) == AudioRemoval.LockKey(row.RelativePath));
                // A claimed file first: it is the decision and the text; the
                // rest were never claimed and the pick is arbitrary among them.
                // Without a row there is no claim, only the arbitrary pick.
                var file = claimed ?? group.OrderBy(f => f.Name, StringComparer.Ordinal).First();
                return new WaitingAlternative(file.Path, AlternativeName(file.Name), file.BaseName,
                    claimed is null ? TrackReviewState.Pending : row!.ReviewState);
            })
            .OrderBy(a => a.FileName, StringComparer.Ordinal)
            .ToList();
    }

    /// The second file kept for one track.
    public WaitingAlternative? Alternative(string directory, string trackBaseName)
    {
        // Builds the full list from disk on every call. The answer is null when the track has no
        // waiting file in the alternative directory.
        var wanted = AudioRemoval.LockKey(trackBaseName);
        return Alternatives(directory).FirstOrDefault(a => AudioRemoval.LockKey(a.BaseName) == wanted);
    }

    public bool HasSecondFile(string directory, string trackBaseName)
    {
        if (!Directory.Exists(directory))
            return false;

        // True only for an alternative row that points into the session directory itself and still
        // names a file there. A row kept in the alternative directory, or one whose file is gone,
        // does not count.
        var row = _store.Find(SessionName(directory), trackBaseName, TrackSlot.Alternative);
        return row is not null
            && !IsAlternativeRow(row)
            && FilesOf(directory, trackBaseName).FirstOrDefault(f => Matches(f, row.RelativePath)) is not null;
    }

    /// The path of what the review currently claims — the file the disk panel
    /// preselects on first display.
    public string? CurrentFile(string directory, string trackBaseName)
    {
        if (!Directory.Exists(directory))
            return null;

        // Zero-length files are left out. The primary or mirror claim wins. With no claim, a track
        // with exactly one file answers that file, and two or more unclaimed files answer null.
        var evaluated = EvaluateTrack(directory, trackBaseName, includeEmpty: false);
        var claimed = evaluated.FirstOrDefault(e => e.Claim is Claim.Primary or Claim.Mirror)
            ?? (evaluated.Count == 1 ? evaluated[0] : null);
        return claimed?.File.Path;
    }

    // --- export decisions -------------------------------------------------

    /// Whether the path currently belongs to the decided export — the agents'
    /// question before a file is posted.
    public bool IsExportable(string audioPath)
    {
        // A leftover in the alternative directory is somebody else's
        // business: the review's, and only if it is promoted into the session.
        if (IsInAlternativeDirectory(audioPath))
            return false;

        // Directory and name come from the full path. The state prefix is removed from the base
        // name, so prefixed and bare names land on the same track.
        var full = Path.GetFullPath(audioPath);
        var directory = Path.GetDirectoryName(full)!;
        var name = Path.GetFileName(full);
        // The state prefix is cosmetic: the review decides.
        // <c>FirstOrDefault</c> is the case-sensitive answer where one exists —
        // on a case-sensitive file system `Song.m4a` is not `song.m4a` — and
        // the case-insensitive match is what keeps a miscased name inside what
        // it was decided on.
        var evaluated = ForTrack(directory, StatePrefix.BaseNameOf(full), includeEmpty: true);
        // Exact name matches come first in the concatenation, and lock-key matches follow as the
        // fallback. A path with no evaluated file, such as one not on disk, gives null and so
        // false.
        var current = evaluated
            .Where(f => f.Review.FileName == name)
            .Concat(evaluated.Where(f => AudioRemoval.LockKey(f.Review.FileName) == AudioRemoval.LockKey(name)))
            .Select(f => f.Review)
            .FirstOrDefault();

        return current is not null && IsExportableState(current.State);
    }

    /// One attempt's files in a session: the primary row's file and the
    /// alternative row's file, each only while its row is pending for this
    /// attempt and names exactly one file. Nothing here holds the session gate.
    public IReadOnlyList<string> AttemptFiles(string directory, string trackBaseName, string attemptId)
    {
        if (!Directory.Exists(directory))
            return [];

        var session = SessionName(directory);
        var primary = _store.Find(session, trackBaseName, TrackSlot.Primary);
        var alternative = _store.Find(session, trackBaseName, TrackSlot.Alternative);
        var files = FilesOf(directory, trackBaseName);
        var result = new List<string>(2);

        // The primary counts only while it is pending for this very attempt. Files matching the
        // alternative row's path are removed first, so no file is returned for both slots.
        if (IsAttempt(primary, attemptId))
        {
            var matching = files
                .Where(f => alternative is null || !Matches(f, alternative.RelativePath))
                .Where(f => Matches(f, primary!.RelativePath));
            // Take(2) with the single-element pattern accepts exactly one match. Zero or two
            // matches add nothing rather than guess.
            if (matching.Take(2).ToList() is [var m])
                result.Add(m.Path);
        }

        // An alternative kept in the alternative directory is found by its resolved path and added
        // if present. One kept beside the main file must match exactly one file, like the primary.
        if (AlternativeRowPath(directory, alternative) is { } altPath)
        {
            if (IsAttempt(alternative, attemptId) && File.Exists(altPath))
                result.Add(altPath);
        }
        else if (IsAttempt(alternative, attemptId) && alternative!.RelativePath is not null)
        {
            if (files.Where(f => Matches(f, alternative.RelativePath)).Take(2).ToList() is [var m])
                result.Add(m.Path);
        }

        // Distinct drops a path that both branches produced.
        return result.Distinct(StringComparer.Ordinal).ToList();
    }

    private static Func<string, bool> Confirms(
        DownloadIndexService.DownloadedLookup downloaded, string? spotifyId, string? artist, string? title,
        DateTimeOffset addedAtUtc, bool besideAnotherFile)
    {
        // The library is asked once here, and the returned predicate only compares each file's
        // write time. Example with an attempt added at 10:00: a download since then confirms every
        // path. Otherwise, with an earlier download and no second copy, a file written at 09:00 is
        // confirmed and one written at 10:05 is not.
        var since = downloaded.IsDownloadedSince(spotifyId, artist, title, addedAtUtc);
        // Only where no second copy exists — the library judges a case by
        // its title, and a title is not a track.
        var earlier = !besideAnotherFile && downloaded.IsDownloaded(spotifyId, artist, title);
        return path => since
            || (earlier && File.GetLastWriteTimeUtc(path) < addedAtUtc.UtcDateTime);
    }

    /// Whether a file was confirmed by the library as this attempt's download:
    /// downloaded since the attempt began, or, with no other file of the track
    /// beside it, downloaded earlier and not written since.
    public static Func<string, bool> ConfirmsAttempt(
        DownloadIndexService.DownloadedLookup downloaded,
        string directory, string trackBaseName,
        string? spotifyId, string? artist, string? title, DateTimeOffset addedAtUtc)
    {
        // Beside the main file there is a second one only if a file is there —
        // including all-zero leftovers, which the review skips, and files in
        // the alternative directory.
        var besideAnotherFile = Directory.Exists(directory)
            && FilesOf(directory, trackBaseName).Count
                + (Directory.Exists(AlternativeDirectory(directory)) ? FilesOf(AlternativeDirectory(directory), trackBaseName).Count : 0) > 1;
        return Confirms(downloaded, spotifyId, artist, title, addedAtUtc, besideAnotherFile);
    }

    /// Withdraw an alternative's pin once its file is gone from disk. The
    /// attempt check is repeated under the gate.
    public void ForgetRemovedAttempt(string directory, string trackBaseName, string attemptId)
    {
        if (!Directory.Exists(directory))
            return;

        // The attempt check is repeated under the gate, so a row that a concurrent decision or a
        // newer attempt has changed is not removed.
        lock (GateFor(directory))
        {
            const string alt = TrackSlot.Alternative;
            var session = SessionName(directory);
            var row = _store.Find(session, trackBaseName, alt);
            if (!IsAttempt(row, attemptId))
                return;

            // A row in the alternative directory is checked by its exact path. A row beside the
            // main file is checked by any matching file of the track.
            var altPath = AlternativeRowPath(directory, row);
            // Still on disk is not removed.
            var stillExists = altPath is not null
                ? File.Exists(altPath)
                : FilesOf(directory, trackBaseName).FirstOrDefault(f => Matches(f, row!.RelativePath)) is not null;

            if (!stillExists)
                _store.Remove(session, trackBaseName, alt);
        }
    }

    /// Claimed by the pipeline and not yet resolved.
    private static bool IsAttempt(SessionTrackState? row, string attemptId) =>
        row is not null && row.ReviewState == TrackReviewState.Pending && row.AttemptId == attemptId;

    // --- migration of an old-shape session --------------------------------

    /// Read a session with no review table into the table, once, and write a
    /// marker — all under the session's gate, and the marker last.
    ///
    /// Returns false only when the database backup before the migration could
    /// not be made. A session with no audio files needs no backup.
    public bool EnsureMigrated(string directory)
    {
        // Missing directories and sessions that already have the marker return true without taking
        // the gate.
        if (!Directory.Exists(directory) || IsMigrated(directory))
            return true;

        var session = SessionName(directory);
        // The alternative subdirectory passed as a session is never migrated and never gets a
        // marker.
        if (session == AlternativeDirectoryName)
            return true;

        lock (GateFor(directory))
        {
            // Another worker may have migrated while this one waited its turn.
            if (IsMigrated(directory))
                return true;

            // Rows store the lock key of the session name, and existing rows are read by that key.
            var sessionKey = AudioRemoval.LockKey(session);
            // Zero-length files are included here; the candidate filter below decides which of
            // them count.
            var files = Directory.EnumerateFiles(directory).Where(AudioFiles.LooksLikeAudio).Select(Info).ToList();
            var now = _time.GetUtcNow();
            var created = new List<(string Track, SessionTrackState Row)>();

            using (var db = _newDb())
            {
                // A backup is needed only when there are audio files. An empty session skips it
                // and still gets its marker.
                if (files.Count > 0 && !BackedUp(db, session))
                    return false;

                // Maps track keys to the attempt keys of queue entries whose files are not all
                // confirmed as downloaded.
                var queued = QueuedWithoutDownload(db, directory, files.ToLookup(f => f.Key, f => f.Path, StringComparer.Ordinal));

                // Serializable isolation keeps the rows read here from changing before this
                // transaction adds its own. On a rerun after a failed mirror, existing rows mean
                // nothing new is added for tracks already seeded.
                using var tx = db.Database.BeginTransaction(IsolationLevel.Serializable);
                var existing = db.SessionTrackStates.Where(s => s.SessionName == sessionKey).ToList();

                foreach (var group in files.GroupBy(f => f.Key))
                {
                    var primary = existing.FirstOrDefault(r => r.TrackBaseName == group.Key && r.Slot == TrackSlot.Primary);
                    var alternative = existing.FirstOrDefault(r => r.TrackBaseName == group.Key && r.Slot == TrackSlot.Alternative);
                    var pending = queued.GetValueOrDefault(group.Key);
                    // Candidates are non-empty files, plus empty "K"-coded files while the track
                    // has an unconfirmed queue entry. They are ordered uncoded first, then "Z",
                    // then "X", then other codes, then by name.
                    var candidates = group.Where(f => f.Length > 0L || (f.Code == "K" && pending is not null))
                        .OrderBy(Priority).ThenBy(f => f.Name, StringComparer.Ordinal).ToList();

                    if (candidates.Count == 0)
                        continue;

                    // A file already named by the alternative row is held out, so the primary
                    // cannot claim it.
                    var second = alternative is null ? null : ByPath(candidates, alternative.RelativePath);
                    var remaining = candidates.Where(f => f != second).ToList();
                    FileEntry? main = null;

                    if (primary is not null)
                    {
                        // With a primary row, main is the file that row names, or the only
                        // remaining file. The row itself is not changed.
                        main = Claimed(remaining, primary.RelativePath);
                    }
                    else if (remaining.Count > 0)
                    {
                        // A sidecar's decision is the only record of a track
                        // with no row.
                        var mirror = ReadMirror(directory, remaining[0].BaseName, TrackMetadata.ReadAsStored);
                        if (mirror is not null)
                        {
                            // The sidecar's path picks the main file. If it names none, the first
                            // candidate by priority stands in, while the new row keeps the
                            // sidecar's path, state and time.
                            main = ByPath(remaining, mirror.RelativePath) ?? remaining[0];
                            primary = NewRow(sessionKey, group.Key, TrackSlot.Primary, mirror.State,
                                DecidedAt(mirror), mirror.RelativePath, null, mirror.At);
                        }
                        else
                        {
                            // With no record at all, the highest-priority candidate becomes main
                            // and is rated by its state code. Only a "K" file receives the pending
                            // attempt key.
                            main = remaining[0];
                            primary = NewRow(sessionKey, group.Key, TrackSlot.Primary, StatePrefix.StateOf(main.Code),
                                null, main.Name, main.Code == "K" ? pending : null, now);
                        }

                        db.SessionTrackStates.Add(primary);
                    }

                    if (alternative is null && main is not null)
                    {
                        // With an unconfirmed queue entry and a main file that is not "K", a "K"
                        // file beside it becomes that attempt's pinned alternative. Otherwise the
                        // first other non-empty file becomes an unpinned alternative.
                        var claimed = pending is not null && main.Code != "K" ? remaining.FirstOrDefault(f => f != main && f.Code == "K") : null;
                        var file = claimed ?? remaining.FirstOrDefault(f => f != main && f.Length > 0L);
                        if (file is not null)
                            db.SessionTrackStates.Add(NewRow(sessionKey, group.Key, TrackSlot.Alternative,
                                StatePrefix.StateOf(file.Code), null, file.Name, claimed is not null ? pending : null, now));
                    }

                    // Only a non-empty main file with a primary row gets a sidecar mirror after
                    // the commit. Empty placeholders get none.
                    if (primary is not null && main is not null && main.Length > 0L)
                        created.Add((main.BaseName, primary));
                }

                // Rows are committed before any sidecar is written, so a sidecar never runs ahead
                // of the database.
                db.SaveChanges();
                tx.Commit();
            }

            var complete = true;
            // The &= operator still attempts every mirror after an earlier one has failed.
            foreach (var (track, row) in created)
                complete &= Mirror(directory, track, row);

            // The marker goes last, and only once every mirror was written.
            if (!complete)
                return true;

            // A marker write failure is reported but still returns true. Without the marker, the
            // session is simply migrated again on the next call.
            try
            {
                // The marker records the migration time and the names of the sidecars that hold
                // only review state.
                AtomicFile.WriteText(Path.Combine(directory, MarkerFileName),
                    JsonSerializer.Serialize(new { migratedAtUtc = now, createdSidecars = SidecarsCreatedByMirror(directory) }));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Report(new(ReviewNoticeKind.MirrorFailed, session, MarkerFileName, ex.Message));
            }

            return true;
        }
    }

    /// Which of the sidecars carry nothing but the review state.
    private static string[] SidecarsCreatedByMirror(string directory) =>
        Directory.EnumerateFiles(directory, "*.metadata.json")
            .Where(p => TrackMetadata.ReadAsStored(p)?.CarriesOnlyReviewState == true)
            .Select(p => Path.GetFileName(p)).Order(StringComparer.Ordinal).ToArray();

    /// Migrating a session around an existing database must first copy it
    /// whole.
    private bool BackedUp(DownloaderDbContext db, string session)
    {
        try
        {
            // The backup helper returns a path when it wrote a file and null otherwise. Both mean
            // the database is backed up.
            var written = DatabaseBackup.EnsureBeforeReviewMigration(db, _time.GetUtcNow());
            if (written is not null)
                Report(new(ReviewNoticeKind.BackupWritten, session, Path.GetFileName(written), "database backup before the first review migration"));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException)
        {
            // SQLite, I/O and access errors become a BackupFailed notice and false. Any other
            // exception propagates.
            Report(new(ReviewNoticeKind.BackupFailed, session, "", ex.Message));
            return false;
        }
    }

    /// <param name="fileName">The file the panel sent, as the panel saw it — it
    /// is used only to look the track up, never to decide.</param>
    /// <returns>The state that served the file before the decision.</returns>
    public string Decide(string directory, string fileName, string reviewState)
    {
        // Migration runs before the gate is taken here, because it takes the gate itself.
        EnsureMigrated(directory);

        string state;
        List<Evaluated> evaluated;
        Evaluated decided;
        bool anyPrimary, anyAlternative;
        string slot;

        lock (GateFor(directory))
        {
            var session = SessionName(directory);
            var trackBaseName = StatePrefix.BaseNameOf(fileName);
            // Empty files are included so that a zero-length file can be decided. An exact name
            // match is preferred, then a lock-key match. With no match at all, an
            // ArgumentException is thrown.
            evaluated = EvaluateTrack(directory, trackBaseName, includeEmpty: true);

            decided = evaluated.FirstOrDefault(e => e.File.Name == fileName)
                ?? evaluated.FirstOrDefault(e => AudioRemoval.LockKey(e.File.Name) == AudioRemoval.LockKey(fileName))
                ?? throw I18n.DomainError.Of<ArgumentException>(m => new(m), "msg.err.file_missing_in_session", ("file", fileName), ("session", session));

            anyPrimary = evaluated.Any(e => e.Claim is Claim.Primary or Claim.Mirror);
            anyAlternative = evaluated.Any(e => e.Claim == Claim.Alternative);

            // A claimed file keeps its slot. An unclaimed file takes the primary slot when nothing
            // is claimed, the alternative slot when only the primary is taken, and the primary
            // slot when both are taken.
            slot = decided.Claim switch
            {
                Claim.Primary or Claim.Mirror => TrackSlot.Primary,
                Claim.Alternative => TrackSlot.Alternative,
                _ => anyPrimary ? (anyAlternative ? TrackSlot.Primary : TrackSlot.Alternative)
                                : TrackSlot.Primary,
            };

            // A claimless third file is decided all the same, and reported.
            if (decided.Claim == Claim.None && anyPrimary && anyAlternative)
                Report(new(ReviewNoticeKind.SecondFileUnrated, session, fileName, "third file of one track"));

            // The row records the file's actual name on disk, not the name the panel sent.
            _store.SetDecision(session, decided.File.BaseName, reviewState, decided.File.Name, slot);
            // Only the primary slot has a sidecar mirror.
            if (slot == TrackSlot.Primary)
                Mirror(directory, decided.File.BaseName, _store.Find(session, decided.File.BaseName, slot));

            // This state was captured before SetDecision, so the caller learns what served the
            // file until now.
            state = decided.State;
        }

        return state;
    }

    /// The Accept button. The file takes the primary slot; the old primary
    /// moves to the alternative slot when it can.
    public void Accept(string directory, string fileName)
    {
        EnsureMigrated(directory);
        lock (GateFor(directory))
        {
            var session = SessionName(directory);
            var track = StatePrefix.BaseNameOf(fileName);
            // Making room first moves the current holder into the alternative slot. Only then is
            // the primary row pointed at this file as accepted, and the mirror follows.
            MakeRoomForPrimary(directory, track, fileName);
            _store.SetDecision(session, track, TrackReviewState.Accepted, fileName, TrackSlot.Primary);
            Mirror(directory, track, _store.Find(session, track, TrackSlot.Primary));
        }
    }

    /// The slot is allocated when the file is asked for, not when it completes:
    /// an agent's guard must be up before the file exists. An existing sidecar
    /// is brought in line with the pending row.
    public void BeginDownload(string directory, string trackBaseName, string targetFileName, string attemptId)
    {
        // The directory is created first because EnsureMigrated skips a missing one. A fresh
        // directory is thus migrated at once: with no files it needs no backup, and it gets its
        // marker.
        Directory.CreateDirectory(directory);
        EnsureMigrated(directory);

        lock (GateFor(directory))
        {
            var session = SessionName(directory);
            // Room is made under the target's final name before any file exists, so the current
            // holder is preserved as the alternative.
            MakeRoomForPrimary(directory, trackBaseName, targetFileName);
            _store.SetPendingForDownload(session, trackBaseName, attemptId, TrackSlot.Primary);

            // Only an existing sidecar is brought in line; no sidecar is created here.
            if (File.Exists(TrackMetadata.SidecarPath(directory, trackBaseName)))
                Mirror(directory, trackBaseName, _store.Find(session, trackBaseName, TrackSlot.Primary));
        }
    }

    /// Kept in the alternative directory rather than taking the main file's
    /// slot. Refused while the track already has a second file.
    public bool BeginAlternative(string directory, string trackBaseName, string fileName, string attemptId)
    {
        EnsureMigrated(directory);
        lock (GateFor(directory))
        {
            // One row cannot serve two keeps.
            if (HasSecondFile(directory, trackBaseName))
                return false;

            // The directory is created before the row names a path in it. The row records the
            // alternative-prefixed file name, pending for this attempt.
            Directory.CreateDirectory(AlternativeDirectory(directory));
            _store.SetPendingForDownload(SessionName(directory), trackBaseName, attemptId,
                TrackSlot.Alternative, AlternativeName(fileName));
            return true;
        }
    }

    /// The alternative has won the track on disk: the primary row names its
    /// file and waits, pending, for the take to complete.
    public void BeginTake(string directory, string trackBaseName, string fileName)
    {
        // Unlike the other writers, no migration is run here, only the gate.
        lock (GateFor(directory))
        {
            var session = SessionName(directory);
            // Waiting to be chosen is not a judgement about the file: the row is
            // pending until the take is backed.
            _store.Put(session, trackBaseName, TrackSlot.Primary, TrackReviewState.Pending, null, fileName, null);

            // As in BeginDownload, only an existing sidecar is rewritten.
            if (File.Exists(TrackMetadata.SidecarPath(directory, trackBaseName)))
                Mirror(directory, trackBaseName, _store.Find(session, trackBaseName, TrackSlot.Primary));
        }
    }

    public void CompleteTake(string directory, string trackBaseName)
    {
        lock (GateFor(directory))
        {
            var session = SessionName(directory);
            // Removing the alternative row ends the take. The primary row that BeginTake pointed
            // at the file is then mirrored with its current state.
            _store.Remove(session, trackBaseName, TrackSlot.Alternative);

            if (_store.Find(session, trackBaseName, TrackSlot.Primary) is { } primary)
                Mirror(directory, trackBaseName, primary);
        }
    }

    /// A kept alternative whose referee resolved the selection otherwise
    /// forgets it. Only one that was kept in the alternative directory.
    public void ForgetAlternative(string directory, string trackBaseName)
    {
        lock (GateFor(directory))
        {
            var session = SessionName(directory);
            // A row pointing into the session directory itself is kept, so this never drops a
            // second file kept beside the main one.
            if (IsAlternativeRow(_store.Find(session, trackBaseName, TrackSlot.Alternative)))
                _store.Remove(session, trackBaseName, TrackSlot.Alternative);
        }
    }

    /// Rebuild the mirror of one track from the row.
    public void WriteMirror(string directory, string trackBaseName)
    {
        lock (GateFor(directory))
        {
            var row = _store.Find(SessionName(directory), trackBaseName, TrackSlot.Primary);
            // Without a primary row nothing is written, and an existing sidecar stays as it is.
            if (row is not null)
                Mirror(directory, trackBaseName, row);
        }
    }

    /// What each file of the track is claimed by, and in what state.
    internal IReadOnlyList<FileClaim> Claims(string directory, string trackBaseName)
    {
        if (!Directory.Exists(directory))
            return [];

        // A mirror claim maps to no slot here, unlike ToReview; only a primary row counts as
        // primary.
        var evaluation = EvaluateTrack(directory, trackBaseName, includeEmpty: false)
            .Select(e => new FileClaim(e.File.Path,
                e.Claim switch { Claim.Primary => TrackSlot.Primary, Claim.Alternative => TrackSlot.Alternative, _ => null },
                e.State))
            .ToList();
        return evaluation;
    }

    /// Whether the file's mirror already says what the table says.
    internal bool MirrorMatches(string directory, string trackBaseName)
    {
        var row = _store.Find(SessionName(directory), trackBaseName, TrackSlot.Primary);
        // False without a primary row, whatever the sidecar holds.
        return row is not null && Same(row, ReadMirror(directory, trackBaseName, TrackMetadata.ReadAsStored));
    }

    internal T Locked<T>(string directory, Func<T> action)
    {
        // Runs under the same gate as the writers. Monitor locks are re-entrant, so the action may
        // call gated methods of this class on the same thread.
        lock (GateFor(directory))
            return action();
    }

    // --- the file's question, asked of the database ------------------------

    private static FileEntry Info(string path)
    {
        // Splits the state code off the name without its extension. Key is the lock key of the
        // base name, and all grouping and matching go by it.
        var (code, baseName) = StatePrefix.Split(Path.GetFileNameWithoutExtension(path));
        return new(path, Path.GetFileName(path), baseName, AudioRemoval.LockKey(baseName), code);
    }

    private static List<FileEntry> FilesOf(string directory, string trackBaseName)
    {
        var wanted = AudioRemoval.LockKey(trackBaseName);
        // Empty files are included. Ordinal name order makes files[0] and every first match
        // deterministic.
        return [.. Directory.EnumerateFiles(directory).Where(AudioFiles.LooksLikeAudio)
            .Select(Info).Where(f => f.Key == wanted).OrderBy(f => f.Name, StringComparer.Ordinal)];
    }

    private List<Evaluated> EvaluateTrack(string directory, string trackBaseName, bool includeEmpty)
    {
        var session = SessionName(directory);
        var files = FilesOf(directory, trackBaseName).Where(f => includeEmpty || f.Length > 0L).ToList();
        if (files.Count == 0)
            return [];

        var primary = _store.Find(session, trackBaseName, TrackSlot.Primary);
        // The sidecar is a mirror of the database, never an input once the
        // database has decided something of its own. Before the first decision
        // it is all there is.
        var mirror = primary is null ? ReadMirror(directory, files[0].BaseName, TrackMetadata.ReadAsStored) : null;
        // The sidecar is read only when there is no primary row, as the comment above explains;
        // the two rows are read separately.
        return Evaluate(session, files, primary, _store.Find(session, trackBaseName, TrackSlot.Alternative), mirror, IsMigrated(directory));
    }

    private static List<Evaluated> Evaluate(
        string session, List<FileEntry> files,
        SessionTrackState? primary, SessionTrackState? alternative, ReviewMirrorData? mirror, bool migrated)
    {
        // The alternative claims its file first, so the primary cannot claim the same file.
        var second = alternative is null ? null : ByPath(files, alternative.RelativePath);
        var remaining = files.Where(f => f != second).ToList();

        // With a primary row the mirror is ignored even when present; with neither a row nor a
        // mirror, no file is main.
        FileEntry? main = primary is not null
            ? Claimed(remaining, primary.RelativePath)
            : mirror is not null ? Claimed(remaining, mirror.RelativePath) : null;

        // For unclaimed files in a migrated session, only "X" means rejected and every other code
        // means pending. Before migration, the code alone gives the state.
        return [.. files.Select(f =>
        {
            if (f == main && primary is not null)
                return new Evaluated(f, Effective(session, f, primary.ReviewState, primary.RelativePath), Claim.Primary);

            if (f == main)
                return new Evaluated(f, Effective(session, f, mirror!.State, mirror.RelativePath), Claim.Mirror);

            if (f == second)
                return new Evaluated(f, Effective(session, f, alternative!.ReviewState, alternative.RelativePath), Claim.Alternative);

            // No claim: a record that says otherwise is repaired by the
            // reconciliation pass, not here, where reading must stay pure.
            return new Evaluated(f, migrated ? (f.Code == "X" ? TrackReviewState.Rejected : TrackReviewState.Pending) : StatePrefix.StateOf(f.Code), Claim.None);
        })];
    }

    private static string Effective(string session, FileEntry file, string state, string? relativePath)
    {
        // A file still carrying a state code that the row's path does not name
        // is not the decided file: an exportable row does not speak for it.
        if (file.Code is "K" or "X" && !Matches(file, relativePath) && IsExportableState(state))
        {
            if (Reported.TryAdd(session + "/" + file.Name, true))
                Report(new(ReviewNoticeKind.NameDiffers, session, file.Name, state));

            return TrackReviewState.Pending;
        }

        return state;
    }

    /// A file matches a row's path by lock key; a row without a path claims
    /// only a file without a state code.
    private static bool Matches(FileEntry file, string? relativePath) => relativePath is not null
        ? AudioRemoval.LockKey(file.Name) == AudioRemoval.LockKey(relativePath)
        : file.Code is null;

    /// <summary>
    /// Returns the first match in list order, which FilesOf keeps ordinal.
    /// </summary>
    private static FileEntry? ByPath(List<FileEntry> files, string? relativePath) =>
        files.FirstOrDefault(f => Matches(f, relativePath));

    /// The file the table names — matched by name, or, when no file has that
    /// name, the only file there is.
    private static FileEntry? Claimed(List<FileEntry> files, string? relativePath)
    {
        // Example: the row names "A.m4a" but only "B.m4a" remains, so B is claimed. With two
        // remaining files and no match, nothing is claimed.
        var byPath = ByPath(files, relativePath);
        return byPath ?? (files.Count == 1 ? files[0] : null);
    }

    /// <summary>
    /// Lower values sort first among migration candidates: uncoded, "Z", "X", then every other
    /// code, "K" included.
    /// </summary>
    private static int Priority(FileEntry file) => file.Code switch
    {
        null => 0,
        "Z" => 1,
        "X" => 2,
        _ => 3,
    };

    // --- the writing side: one transaction per operation ------------------

    /// The slot the review will claim here holds another file: the holder
    /// moves to the alternative slot when it can, stays put when it cannot,
    /// and says so.
    private void MakeRoomForPrimary(string directory, string trackBaseName, string newFileName)
    {
        var session = SessionName(directory);
        // Files with the new file's lock key are excluded, so accepting the current holder again
        // does not move it into the alternative slot.
        var files = EvaluateTrack(directory, trackBaseName, includeEmpty: false)
            .Where(e => AudioRemoval.LockKey(e.File.Name) != AudioRemoval.LockKey(newFileName)).ToList();
        var holder = files.FirstOrDefault(e => e.Claim is Claim.Primary or Claim.Mirror);

        if (holder is null)
            return;

        // When the alternative slot is taken, the holder is not moved, and a SecondFileUnrated
        // notice names it with its state.
        if (files.Any(e => e.Claim == Claim.Alternative))
        {
            Report(new(ReviewNoticeKind.SecondFileUnrated, session, holder.File.Name, holder.State));
            return;
        }

        // The holder's evaluated state, the primary row's decision time and the holder's file name
        // go into the alternative slot. The last argument is left at its default.
        _store.Put(session, trackBaseName, TrackSlot.Alternative, holder.State,
            _store.Find(session, trackBaseName, TrackSlot.Primary)?.DecidedAt, holder.File.Name, default);
    }

    // --- the mirror -------------------------------------------------------

    /// Bring the table and the sidecars in line for the given files of a
    /// migrated session. A sidecar wins only on a newer state-change time.
    private void Reconcile(string directory, IReadOnlyList<string> audioPaths, Func<string, TrackMetadata?> readSidecar)
    {
        // Unmigrated sessions are skipped, so their sidecars are read only by the migration.
        if (audioPaths.Count == 0 || !IsMigrated(directory))
            return;

        // Primary rows are read once per call, without the gate.
        var primaries = _store.ForSession(SessionName(directory)).Where(r => r.Slot == TrackSlot.Primary).ToDictionary(r => r.TrackBaseName);

        foreach (var group in audioPaths.Select(Info).GroupBy(f => f.Key))
        {
            // A track needs the locked pass when its sidecar holds a decision but it has no row,
            // or when row and sidecar differ. A track with neither is skipped.
            var row = primaries.GetValueOrDefault(group.Key);
            var mirror = ReadMirror(directory, group.First().BaseName, readSidecar);
            // The common case — sidecars carrying only what this process wrote
            // itself — is settled without a lock or a transaction per track.
            if (row is null ? mirror is not null : !Same(row, mirror))
                ReconcileTrack(directory, group.First().BaseName);
        }
    }

    private void ReconcileTrack(string directory, string trackBaseName)
    {
        // Everything is read again under the gate, so a change made between the quick check and
        // the lock is seen.
        lock (GateFor(directory))
        {
            var session = SessionName(directory);
            var files = FilesOf(directory, trackBaseName).Where(f => f.Length > 0L).ToList();
            var primary = _store.Find(session, trackBaseName, TrackSlot.Primary);
            var alternative = _store.Find(session, trackBaseName, TrackSlot.Alternative);
            var mirror = ReadMirror(directory, trackBaseName, TrackMetadata.ReadAsStored);
            // Remaining leaves out the alternative row's file, so neither a row nor a sidecar can
            // claim it as primary.
            var remaining = files.Where(f => alternative is null || !Matches(f, alternative.RelativePath)).ToList();

            if (primary is null)
            {
                // With no row, the sidecar's decision is adopted only when it claims a file that
                // is present; otherwise nothing is written.
                if (mirror is not null && Claimed(remaining, mirror.RelativePath) is { } claimedByMirror)
                {
                    _store.Put(session, trackBaseName, TrackSlot.Primary,
                        mirror.State, DecidedAt(mirror), mirror.RelativePath, mirror.At);
                    Report(new(ReviewNoticeKind.Reconciled, session, claimedByMirror.Name, "database row restored from sidecar: " + mirror.State));
                }

                return;
            }

            // A row that claims no present file, or a sidecar that already agrees, leaves both as
            // they are.
            if (Claimed(remaining, primary.RelativePath) is not { } claimedByRow || Same(primary, mirror))
                return;

            // Only a strictly newer sidecar wins. With the row changed at 10:00 and the sidecar at
            // 10:00, the row wins and the sidecar is rewritten; a sidecar at 10:01 replaces the
            // row.
            if (mirror is not null && mirror.At > primary.StateChangedAt)
            {
                _store.Put(session, trackBaseName, TrackSlot.Primary,
                    mirror.State, DecidedAt(mirror), mirror.RelativePath, mirror.At);
                Report(new(ReviewNoticeKind.Reconciled, session, claimedByRow.Name, "newer sidecar: " + primary.ReviewState + " -> " + mirror.State));
            }
            else
            {
                // The sidecar is rewritten even when only its path differs, but a notice is raised
                // only when the state differs.
                Mirror(directory, trackBaseName, primary);
                // An older or equally old sidecar yields to the row.
                if (mirror is not null && mirror.State != primary.ReviewState)
                    Report(new(ReviewNoticeKind.Reconciled, session, claimedByRow.Name, "older sidecar rewritten: " + mirror.State + " -> " + primary.ReviewState));
            }
        }
    }

    /// <summary>
    /// Paths are compared by lock key, and a null path on one side matches only a null path on the
    /// other.
    /// </summary>
    private static bool Same(SessionTrackState row, ReviewMirrorData? mirror) =>
        mirror is not null && mirror.State == row.ReviewState
            && (row.RelativePath is null ? mirror.RelativePath is null
                : mirror.RelativePath is not null && AudioRemoval.LockKey(mirror.RelativePath) == AudioRemoval.LockKey(row.RelativePath));

    /// <summary>
    /// A pending sidecar state carries no decision time.
    /// </summary>
    private static DateTimeOffset? DecidedAt(ReviewMirrorData mirror) =>
        mirror.State == TrackReviewState.Pending ? null : mirror.At;

    private static ReviewMirrorData? ReadMirror(string directory, string trackBaseName, Func<string, TrackMetadata?> read)
    {
        var sidecar = read(TrackMetadata.SidecarPath(directory, trackBaseName));
        // A sidecar with no state, no time, or a state outside TrackReviewState.All gives no
        // mirror. The path may be null.
        return sidecar?.ReviewState is { } state && sidecar.ReviewStateAt is { } at && TrackReviewState.All.Contains(state)
            ? new(state, at, sidecar.ReviewStatePath) : null;
    }

    /// The scalar triple in the sidecar, as a field-level writer. An unreadable
    /// sidecar is left exactly as it is on disk and reported. Returns false
    /// only when the write failed on the file system.
    private static bool Mirror(string directory, string trackBaseName, SessionTrackState row)
    {
        var sidecar = TrackMetadata.SidecarPath(directory, trackBaseName);
        // The base name is split at the first " - ", so "A - B - C" gives "A" and "B - C". With no
        // separator the first part is empty and the whole name is the second.
        var parts = trackBaseName.Split(" - ", 2, StringSplitOptions.None);
        try
        {
            // A false answer means the sidecar could not be read. That is reported but still
            // counts as success, so it does not hold back the migration marker.
            if (!TrackMetadata.WriteReviewMirror(sidecar,
                    parts.Length == 2 ? parts[0] : "",
                    parts.Length == 2 ? parts[1] : trackBaseName,
                    row.ReviewState, row.StateChangedAt, row.RelativePath))
                Report(new(ReviewNoticeKind.MirrorFailed, SessionName(directory), Path.GetFileName(sidecar), "unreadable sidecar left untouched"));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file-system failures return false, which keeps EnsureMigrated from writing its
            // marker.
            Report(new(ReviewNoticeKind.MirrorFailed, SessionName(directory), Path.GetFileName(sidecar), ex.Message));
            return false;
        }
    }

    // --- migration plumbing -----------------------------------------------

    private static SessionTrackState NewRow(
        string session, string track, string slot, string state,
        DateTimeOffset? decidedAt, string relativePath, string? attemptId, DateTimeOffset changedAt) => new()
    {
        SessionName = session,
        TrackBaseName = track,
        Slot = slot,
        ReviewState = state,
        DecidedAt = decidedAt,
        RelativePath = relativePath,
        AttemptId = attemptId,
        StateChangedAt = changedAt,
    };

    /// The attempt keys of the session's queue entries whose files on disk are
    /// not all confirmed as downloaded, keyed by the track's lock key.
    private static Dictionary<string, string> QueuedWithoutDownload(
        DownloaderDbContext db, string directory,
        ILookup<string, string> filesByTrack)
    {
        // Queue entries are found through sessions whose stored directory string equals the one
        // passed in, and they are read untracked.
        var pending = (from s in db.DownloadSessions join q in db.QueueEntries on s.Id equals q.SessionId
            where s.SessionDirectory == directory select q).AsNoTracking().ToList();

        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // With no queue entries, the download index is never read.
        if (pending.Count == 0)
            return result;

        // The download index is the session directory's index.csv, read once for all entries.
        var downloaded = new DownloadIndexService(Path.Combine(directory, "index.csv")).ReadDownloaded();
        foreach (var job in pending)
        {
            var track = DownloaderPaths.TrackBaseName(job.Artist ?? "", job.Title);
            var key = AudioRemoval.LockKey(track);
            // The entry's files are found by track lock key. More than one file means a second
            // copy, which turns off the earlier-download rule in Confirms.
            var removed = filesByTrack[key].ToList();
            var confirmed = Confirms(downloaded, job.SpotifyId, job.Artist, job.Title, job.AddedAtUtc,
                removed.Count > 1);
            // A track with no files is skipped, and any unconfirmed file records the attempt key.
            // A later entry for the same track overwrites an earlier one.
            if (removed.Count > 0 && !removed.All(confirmed))
                result[key] = AttemptKey(job.AddedAtUtc, track);
        }

        return result;
    }

    /// <summary>
    /// The trailing separator is trimmed first, so a directory ending in "/S1/" gives "S1".
    /// </summary>
    private static string SessionName(string directory) =>
        Path.GetFileName(Path.TrimEndingDirectorySeparator(directory));

    /// <summary>
    /// The full path is trimmed and reduced to its lock key, so "dir" and "dir/" share one gate.
    /// </summary>
    private static object GateFor(string directory) =>
        Gates.GetOrAdd(AudioRemoval.LockKey(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory))), _ => new());

    private static void Report(ReviewNotice notice)
    {
        try
        {
            Notice?.Invoke(notice);
        }
        catch (Exception)
        {
            // An observer is the caller's own bookkeeping; it never gets to
            // change what the store did.
        }
    }

    /// <summary>
    /// Records compare by value, so the == and != tests in Evaluate and the migration compare every
    /// field.
    /// </summary>
    private sealed record FileEntry(string Path, string Name, string BaseName, string Key, string? Code)
    {
        /// <summary>
        /// The size is read again on each access. A file removed after enumeration reads as 0 and
        /// counts as empty.
        /// </summary>
        public long Length => File.Exists(Path) ? new FileInfo(Path).Length : 0L;
    }

    /// <summary>
    /// The state, the time of change and the path, as the sidecar holds them.
    /// </summary>
    private sealed record ReviewMirrorData(string State, DateTimeOffset At, string? RelativePath);

    /// <summary>
    /// Mirror marks a main file claimed only through the sidecar because the track has no primary
    /// row.
    /// </summary>
    private enum Claim { None, Primary, Mirror, Alternative }

    private sealed record Evaluated(FileEntry File, string State, Claim Claim)
    {
        /// <summary>
        /// Everything except an alternative claim reports in the primary slot, unclaimed files
        /// included.
        /// </summary>
        public AudioReview ToReview() => new(File.Name, File.BaseName, State,
            Claim == Claim.Alternative ? TrackSlot.Alternative : TrackSlot.Primary);
    }
}
