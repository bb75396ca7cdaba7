/*
 * Renames audio files whose names carry a state code back to their bare names, in three passes
 * that share one database factory, time source and folder lock. Planning groups each session
 * folder's audio files by the lock key of their bare name and either picks the moves for a group
 * or gives one reason to skip it. A run first writes a database copy and a JSON manifest, then
 * moves each file through rows advanced step by step, so Recover can finish or end what a crash
 * left open. Revert reads a manifest and undoes each entry whose file and state still match what
 * was recorded.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Services;

// File names carrying a StatePrefix code get their bare name back.
//
// The list is a file next to the database, not a database table. It
// is its own safety net: it stays usable after a crash.
//
//   _migracja-prefiksow/<time>/manifest.json
//
// "Return" rolls the renames back, and whatever has been decided since
// then stays.
public sealed class PrefixMigration
{
    /// <summary>
    /// Each run adds a subfolder here named from its UTC start time, and the manifest sits inside
    /// that subfolder.
    /// </summary>
    public const string ListFolderName = "_migracja-prefiksow";
    public const string ManifestFileName = "manifest.json";

    /// <summary>
    /// ReadManifest reads with these same options, so whatever WriteSafetyNet serialises can be
    /// read back and checked.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly AudioRemoval _audio;
    private readonly SessionReview _review;
    private readonly TrackStateStore _store;
    private readonly string _databasePath;
    private readonly TimeProvider _time;

    /// <summary>
    /// The database path is made absolute so that ListFolder names the same folder even if the
    /// working directory changes later. The review and state helpers open the database through the
    /// audio service's factory and share its time source.
    /// </summary>
    public PrefixMigration(AudioRemoval audio, string databasePath, TimeProvider? time = null)
    {
        _audio = audio;
        _databasePath = Path.GetFullPath(databasePath);
        _time = time ?? TimeProvider.System;
        _review = new SessionReview(audio.OpenDb, _time);
        _store = new TrackStateStore(audio.OpenDb, _time);
    }

    public string ListFolder => Path.Combine(Path.GetDirectoryName(_databasePath)!, ListFolderName);

    // Tests stop a run at a chosen point. After that step's row is on
    // disk, so the thing found afterwards is that unfinished row.
    // Never set in the program.
    internal Action<string, string>? AfterStep { get; set; }

    // Tests reproduce a file changed between the copy and the list.
    internal Action? BeforeDatabaseCopy { get; set; }

    /// <summary>
    /// Called with the manifest path after the write and before the read-back check, so a test can
    /// alter the saved file in between.
    /// </summary>
    internal Action<string>? AfterListWritten { get; set; }

    // ---- plan ------------------------------------------------------------

    public PrefixScan Scan(IReadOnlyList<string> sessionDirectories)
    {
        // Each directory is planned on its own. The count is of moves, not groups: a group that
        // renames its primary and also moves its second copy counts twice, while each skipped
        // group becomes one item.
        var groups = sessionDirectories.SelectMany(Plan).ToList();
        var done = groups.Where(g => g.Skip is null);
        var skipped = groups.Where(g => g.Skip is not null);
        return new(done.Sum(g => g.Moves.Count), skipped.Select(Skipped).ToList());
    }

    /// <summary>
    /// Always returns a list. An unreadable folder becomes a single skipped group with no moves.
    /// </summary>
    private IReadOnlyList<Group> Plan(string directory)
    {
        try
        {
            return PlanReadable(directory);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Cannot be read - so not one of its files is picked up
            // until the directory is readable again.
            return [new Group(directory, SessionName(directory), [], "unreadable", 0)];
        }
    }

    /// <summary>
    /// Files is filled only for a collision with more than one coded file. For example, three coded
    /// copies of one name give Files = 3, while a single blocked file gives 0.
    /// </summary>
    private static PrefixItem Skipped(Group group) => Item(group.Skip!, group.Directory, group.BaseName) with
    {
        Files = group.Skip == "collision" && group.Prefixed > 1 ? group.Prefixed : 0
    };

    private IReadOnlyList<Group> PlanReadable(string directory)
    {
        // A folder that no longer exists plans nothing and is not reported as unreadable.
        if (!Directory.Exists(directory)) return [];

        // Only non-empty audio files count. Files whose bare names have equal lock keys fall into
        // one group, and a group is kept only if at least one of its names carries a code. Sorting
        // by key gives the same order on every run.
        var pairs = Directory.EnumerateFiles(directory)
            .Where(AudioFiles.LooksLikeAudio)
            .Where(f => new FileInfo(f).Length > 0)
            .Select(path =>
            {
                // Split returns a null code for a name without one, and the bare name in either
                // case.
                var (code, baseName) = StatePrefix.Split(Path.GetFileNameWithoutExtension(path));
                return new Candidate(path, baseName, code);
            })
            .GroupBy(f => AudioRemoval.LockKey(f.BaseName))
            .Where(g => g.Any(f => f.Code is not null))
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .ToList();

        // With nothing to rename, the review state and the database are never queried for this
        // folder.
        if (pairs.Count == 0) return [];

        var migrated = SessionReview.IsMigrated(directory);
        var busy = BusyTracks(directory);

        return pairs.Select(g => PlanGroup(directory, g.ToList(), migrated, busy)).ToList();
    }

    private Group PlanGroup(string directory, List<Candidate> files, bool migrated, HashSet<string> busy)
    {
        // The order decides which file keeps the bare name. An uncoded file comes first, then code
        // Z, then X, then any other code, and ties break on the ordinal file name. For example, an
        // uncoded file and one coded X make the uncoded file primary and the X file the second
        // copy.
        var ordered = files.OrderBy(f => f.Code switch { null => 0, "Z" => 1, "X" => 2, _ => 3 })
            .ThenBy(f => Path.GetFileName(f.Path), StringComparer.Ordinal).ToList();

        // All files share the lock key, but their spelling can differ. The first file's spelling
        // is the one the new names use.
        var baseName = ordered[0].BaseName;
        var prefixed = ordered.Count(f => f.Code is not null);
        // A skipped group still carries its count of coded files, which the run adds to its
        // skipped total.
        Group Skip(string reason) => new(directory, baseName, [], reason, prefixed);

        // If the bare name is empty, or still splits off a code, there is no clean name to rename
        // to. The group is then labelled by the first file's full stem instead.
        if (baseName.Length == 0 || StatePrefix.Split(baseName).Code is not null)
            return new Group(directory, Path.GetFileNameWithoutExtension(ordered[0].Path), [], "name", prefixed);

        // More than two files for one name leave no single place for a second copy, so the whole
        // group stays as it is.
        if (ordered.Count > 2) return Skip("collision");

        var primary = ordered[0];
        var alternative = ordered.Count == 2 ? ordered[1] : null;
        var moves = new List<Move>(2);

        if (alternative is not null)
        {
            // A name must not be used twice within a folder; something
            // already using it is kept, not overwritten.
            var alternativeDir = SessionReview.AlternativeDirectory(directory);
            // The second copy keeps its own extension under the bare name in the alternative
            // directory.
            var to = Path.Combine(alternativeDir,
                baseName + Path.GetExtension(alternative.Path));
            // An exact target file blocks the move. So does any audio file there whose bare name
            // has the same lock key, even with another extension or a code.
            if (File.Exists(to)
                || (Directory.Exists(alternativeDir)
                    && Directory.EnumerateFiles(alternativeDir).Where(AudioFiles.LooksLikeAudio)
                        .Any(f => AudioRemoval.LockKey(StatePrefix.BaseNameOf(f)) == AudioRemoval.LockKey(baseName))))
                return Skip("collision");
            // The second copy's move is queued before the primary's. A run stops a group at its
            // first partial failure, so when this move fails the primary keeps its coded name.
            moves.Add(new Move(alternative.Path, to));
        }

        // An uncoded primary already has its name, so only the second copy moves.
        if (primary.Code is not null)
        {
            var to = Path.Combine(directory, baseName + Path.GetExtension(primary.Path));
            // Either a file or a folder at the target blocks the rename.
            if (File.Exists(to) || Directory.Exists(to)) return Skip("collision");
            moves.Add(new Move(primary.Path, to));
        }

        if (migrated)
        {
            // One pass, not one disk look-up per file, and from disk
            // the way SessionReview sees it.
            var claims = _review.Claims(directory, baseName)
                .ToDictionary(c => c.Path, c => c.Slot, StringComparer.Ordinal);

            // Two slots onto one name - the review state already
            // decides the primary slot.
            if (alternative is not null
                && (Decided(primary) is "alternative" || Decided(alternative) is "primary"))
                return Skip("collision");

            // A named state on disk, with no row for it.
            if (alternative is not null && Decided(alternative) is null)
                return Skip("state");

            // A coded primary with no claim would lose the only name that records its state, so it
            // is skipped.
            if (primary.Code is not null && Decided(primary) is null)
                return Skip("state");

            // A sidecar our own marker cannot say anything about is
            // left alone until it is looked at.
            var sidecar = TrackMetadata.SidecarPath(directory, baseName);
            // The sidecar is left alone only when four things hold together: the primary is coded
            // and claimed primary, its mirror does not match, a sidecar file exists, and that file
            // cannot be read as stored.
            if (primary.Code is not null
                && Decided(primary) is "primary"
                && !_review.MirrorMatches(directory, baseName)
                && File.Exists(sidecar)
                && TrackMetadata.ReadAsStored(sidecar) is null)
                return Skip("state");

            string? Decided(Candidate f)
                => claims.TryGetValue(f.Path, out var slot) ? slot : null;
        }

        // This check comes last, so a group that is both blocked and busy is reported under the
        // earlier reason.
        return busy.Contains(AudioRemoval.LockKey(baseName))
            ? Skip("locked")
            : new Group(directory, baseName, moves, null, prefixed);
    }

    // Holding the track lock would ask to stop the very downloads that
    // hold it, but a download still only writing has nothing to show in
    // this folder yet. Queue lines in this folder in an active download
    // mean the same download.
    private HashSet<string> BusyTracks(string directory)
    {
        // Planned rows are compared under the lock key of the folder's own name.
        var session = AudioRemoval.LockKey(SessionName(directory));
        var wanted = DirectoryKey(directory);
        using var db = _audio.OpenDb();

        // The join runs in the database, but the folder comparison runs in memory because
        // DirectoryKey normalises paths in C#. Each matching queue line yields the lock key of the
        // base name built from artist and title, with a missing artist taken as empty.
        var bySession = db.DownloadSessions.AsNoTracking()
            .Join(db.QueueEntries, s => s.Id, q => q.SessionId,
                (s, q) => new { s.SessionDirectory, q.Artist, q.Title })
            .AsEnumerable()
            .Where(x => x.SessionDirectory is not null && DirectoryKey(x.SessionDirectory) == wanted)
            .Select(x => AudioRemoval.LockKey(DownloaderPaths.TrackBaseName(x.Artist ?? "", x.Title)));

        // Every row already written, not only the ones whose move still
        // lies ahead - a later track is locked through its own state.
        var byHand = db.FileOperations
            .Where(o => o.SessionName == session && o.State == "planned")
            .Select(o => o.TrackBaseName)
            .ToList()!;

        // The set compares ordinally, so both sources contribute lock keys only.
        return bySession.Concat(byHand).ToHashSet(StringComparer.Ordinal);
    }

    // ---- renaming --------------------------------------------------------

    public async Task<PrefixReport> RunAsync(IReadOnlyList<string> sessionDirectories,
        Action<int, int>? progress = null, CancellationToken cancel = default)
    {
        // What is not yet migrated at the start belongs in the state fix
        // instead - renaming on leaves the state behind. Only folders
        // with something to rename are looked at.
        var items = new List<PrefixItem>();
        // Counts coded files, not groups or items, so one skipped group of two coded copies adds
        // 2.
        var skipped = 0;
        var migrated = new List<string>();
        foreach (var directory in sessionDirectories)
        {
            // This first plan only tests whether the folder has anything coded. The folder is
            // planned again after syncing.
            if (!Plan(directory).Any()) continue;
            try
            {
                // The sync comes first so that IsMigrated sees its result. A storage failure in
                // either call falls through, and the folder is then treated as not migrated.
                _review.Sync(directory);
                if (SessionReview.IsMigrated(directory))
                {
                    migrated.Add(directory);
                    continue;
                }
            }
            catch (Exception e) when (IsStorageFailure(e)) { }

            // The reason is the one the leftover name gives, and the
            // file on the list counts the tracks under it.
            foreach (var group in Plan(directory))
            {
                // An unreadable folder keeps its own reason. Every other group in a folder that is
                // not migrated is listed as a state item.
                items.Add(group.Skip is "unreadable" ? Skipped(group) : Item("state", directory, group.BaseName));
                skipped += group.Prefixed;
            }
        }

        // Only migrated folders are planned for renaming, and this fresh plan reads the state as
        // synced just above.
        var work = migrated.SelectMany(Plan).ToList();

        foreach (var group in work.Where(g => g.Skip is not null))
        {
            items.Add(Skipped(group));
            skipped += group.Prefixed;
        }

        var todo = work.Where(g => g.Skip is null).ToList();
        var total = todo.Sum(g => g.Moves.Count);

        // With no moves, no database copy and no manifest are written, and the report names no
        // manifest.
        if (total == 0)
            return new(0, 0, skipped, false, false, null, null, items, 0, null);

        string manifest;
        try
        {
            // The copy and the manifest are written before any file moves.
            manifest = WriteSafetyNet(todo);
        }
        catch (Exception e) when (IsStorageFailure(e) || e is JsonException)
        {
            // If the safety net fails, nothing moves. Every planned move is added to the skipped
            // count and the error message goes into the report.
            return new(total, 0, skipped + total, false, true, null, e.Message, items, 0, null);
        }

        var renamed = 0;
        var attempted = 0;
        var cancelled = false;

        // Progress is reported once with 0 so the caller learns the total before the first move.
        progress?.Invoke(0, total);

        foreach (var group in todo)
        {
            // Cancellation is looked at between groups here, and between moves inside a group.
            if (cancelled) break;

            // The wait for the track's turn uses CancellationToken.None, so it is never cut short.
            // A move already begun always runs through all its steps.
            await AlternativeChoice.OneAtATimeAsync(group.Directory, group.BaseName, () =>
            {
                for (var i = 0; i < group.Moves.Count; i++)
                {
                    if (cancel.IsCancellationRequested)
                    {
                        cancelled = true;
                        break;
                    }

                    var move = group.Moves[i];
                    // Returns null on full success, "refs" when the file moved but its references
                    // did not follow, or otherwise the reason the file did not move.
                    var outcome = RenameOne(group.Directory, group.BaseName, move);
                    attempted++;
                    // "refs" still counts as renamed because the file stands under its new name.
                    // It is also listed so the references can be looked at.
                    if (outcome is null || outcome == "refs")
                    {
                        renamed++;
                        // A second copy moved aside is listed as moved even when nothing went
                        // wrong.
                        if (SessionReview.IsInAlternativeDirectory(move.To))
                            items.Add(Item("moved", group.Directory, group.BaseName));
                    }
                    if (outcome is not null) items.Add(Item(outcome, group.Directory, group.BaseName));
                    progress?.Invoke(attempted, total);

                    // A step that did part of the work stops the rest
                    // behind it - the next must not repeat it elsewhere.
                    if (outcome is not null && outcome != "refs")
                    {
                        // For a group of two moves where the first returns "collision": i = 0, so
                        // skipped grows by 2. attempted was 1 after the failed move and grows by 1
                        // to 2, so progress still reaches the total.
                        skipped += group.Moves.Count - i;
                        attempted += group.Moves.Count - i - 1;
                        break;
                    }
                }

                return Task.FromResult(true);
            }, CancellationToken.None);
        }

        return new(total, renamed, skipped, cancelled, false, manifest, null, items, 0, null);
    }

    private string WriteSafetyNet(IReadOnlyList<Group> work)
    {
        // One timestamp names the folder, goes with the database copy and is stored in the
        // manifest.
        var time = _time.GetUtcNow();
        // Entries are described before the copy is made, and each records the file's size, write
        // time and header hash as they stand now.
        var entries = work.SelectMany(g => g.Moves.Select(m => Describe(g.Directory, g.BaseName, m))).ToList();

        BeforeDatabaseCopy?.Invoke();

        string copy;
        // The copy must exist first so the manifest can name where it lies.
        using (var db = _audio.OpenDb())
            copy = DatabaseBackup.WriteBeforeRename(db, time);

        // Millisecond precision keeps two runs in the same second in separate folders.
        var folder = Path.Combine(ListFolder, time.UtcDateTime.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, ManifestFileName);

        // Only once it says what it looks like as saved.
        AtomicFile.WriteText(path, JsonSerializer.Serialize(new PrefixManifest(time, copy, entries), Json));
        // After the read-back, only the From and To order and values are compared. A mismatch
        // throws IOException, which RunAsync treats as a storage failure, so nothing is renamed.
        AfterListWritten?.Invoke(path);

        if (!ReadManifest(path).Entries.Select(e => (e.From, e.To))
            .SequenceEqual(entries.Select(e => (e.From, e.To))))
            throw new IOException("the saved list of names does not match what was written: " + path);

        return path;
    }

    /// <summary>
    /// Records everything Revert later needs: the state row before and after, the primary this move
    /// replaces, and the index lines and track sources that point at the file.
    /// </summary>
    private PrefixEntry Describe(string directory, string baseName, Move move)
    {
        var session = SessionName(directory);
        var claim = _review.Claims(directory, baseName).FirstOrDefault(c => c.Path == move.From);
        var primary = _store.Find(session, baseName, "primary");
        var alternative = _store.Find(session, baseName, "alternative");
        // A file with no claim is recorded as primary.
        var slot = claim?.Slot ?? "primary";
        var row = slot == "alternative" ? alternative : primary;
        // With no row for the slot, the before state is the claim's state, or "pending" if there
        // is no claim, with no paths and no times.
        var before = row is null
            ? new PrefixRow(claim?.State ?? "pending", null, null, null, default)
            : Copy(row);
        var after = Renamed(directory, before, claim?.State ?? before.State, move);
        // A second copy that moves out of the alternative directory becomes the primary. The
        // current primary row is then kept as ReplacedPrimary so Revert can restore it.
        var retired = slot == "alternative" && !SessionReview.IsInAlternativeDirectory(move.To);

        var file = new FileInfo(move.From);
        using var db = _audio.OpenDb();
        // Sources are matched through full paths under the lock key and are recorded by id. Revert
        // repaths only these ids.
        var from = AudioRemoval.LockKey(Path.GetFullPath(move.From));
        var sources = db.TrackSources.AsNoTracking()
            .Where(s => s.FilePath != null).Select(s => new { s.Id, s.FilePath }).AsEnumerable()
            .Where(s => AudioRemoval.LockKey(Path.GetFullPath(s.FilePath)) == from)
            .Select(s => s.Id)
            .ToList();
        return new(session, baseName, move.From, move.To, after.State, file.Length, file.LastWriteTimeUtc,
            HeaderHash(move.From), slot, before,
            after, retired && primary is not null ? Copy(primary) : null,
            IndexOf(directory).LinesWithPath(move.From), sources);
    }

    private string? RenameOne(string directory, string baseName, Move move)
    {
        // A state fix holds the folder while it rolls a batch back - a
        // rename waits, it must not put one of its own names onto
        // something the fix is taking off again.
        return _review.Locked(directory, () =>
        {
            // A state fix may have put on or taken off the audio mark
            // of this very track after the plan - what was just decided
            // is left alone, not given a second name.
            if (BusyTracks(directory).Contains(AudioRemoval.LockKey(baseName))) return "locked";

            // Opens the row that Recover and CloseUnfinished later find if the steps stop partway.
            var id = _audio.BeginRename(RemovalKind.PrefixRename, SessionName(directory), baseName,
                move.From, move.To);
            // A null id is reported as locked, and no row is ended.
            if (id is null) return "locked";
            // Tests stopped here leave a planned row with the file still under its coded name.
            AfterStep?.Invoke("prefix:planned", move.From);
            return Continue(id, directory, baseName, move);
        });
    }

    // One step at a time: state, move, the places that say who it is,
    // then DONE. Anything in between is what the next "Return" reads.
    // The folder holds for the rest of these steps too.
    private string? Continue(string id, string directory, string baseName, Move move)
    {
        // RenameOne calls this already inside the folder lock. Recover calls it without the lock,
        // so it takes the lock itself.
        return _review.Locked(directory, () =>
        {
            bool stateReady;
            try
            {
                stateReady = PrepareState(directory, baseName, move);
            }
            catch (Exception e) when (IsStorageFailure(e))
            {
                // The name has not moved yet, and none of the places
                // that say who it is.
                stateReady = false;
            }

            // When the state is not ready, the row ends failed with the note prefix:state and the
            // file keeps its name.
            if (!stateReady) return End(id, "prefix:state", "state");
            _audio.RenameStep(id, "prefix:state_ok");
            AfterStep?.Invoke("prefix:state_ok", move.From);

            // Checked again because something may have taken the target name since the plan.
            if (File.Exists(move.To) || Directory.Exists(move.To))
                return End(id, "prefix:conflict", "collision");

            try
            {
                // Creates the alternative directory when a second copy is the first file moved
                // there.
                Directory.CreateDirectory(Path.GetDirectoryName(move.To)!);
                _audio.MoveRenamed(move.From, move.To);
            }
            catch (IOException)
            {
                return End(id, "prefix:locked", "locked");
            }
            catch (UnauthorizedAccessException)
            {
                return End(id, "prefix:denied", "failed");
            }

            _audio.RenameStep(id, "prefix:renamed");
            AfterStep?.Invoke("prefix:renamed", move.From);
            return Finish(id, directory, baseName, move);
        });
    }

    /// <summary>
    /// Used by Continue, by Recover for a file found already moved, and by CloseUnfinished. In
    /// every case the file already stands under its new name.
    /// </summary>
    private string? Finish(string id, string directory, string baseName, Move move)
    {
        try
        {
            UpdateReferences(directory, baseName, move);
        }
        catch (Exception e) when (IsStorageFailure(e))
        {
            // The row ends failed at the note prefix:renamed, and the file stays where it now is.
            _audio.EndRename(id, "failed", "prefix:renamed");
            return "refs";
        }

        // Each step is written before the next one starts, so a crash leaves the last completed
        // step on the row.
        _audio.RenameStep(id, "prefix:refs_updated");
        AfterStep?.Invoke("prefix:refs_updated", move.From);
        _audio.EndRename(id, "done", "prefix:done");
        AfterStep?.Invoke("prefix:done", move.From);
        return null;
    }

    private string End(string id, string note, string reason)
    {
        // Every failure path ends its row through this method, so no failed rename stays pending.
        _audio.EndRename(id, "failed", note);
        return reason;
    }

    // Before the file leaves the name: the review state already
    // decides who is primary, so this is only what the places that
    // used to say so now have to agree on.
    //
    // False means the state cannot be set out right: the name stays
    // where it is.
    private bool PrepareState(string directory, string baseName, Move move)
    {
        var session = SessionName(directory);
        var claim = _review.Claims(directory, baseName).FirstOrDefault(c => c.Path == move.From);
        var slot = claim?.Slot;
        // A file the review state does not claim has no slot to carry over.
        if (slot is null) return false;

        // Two slots onto one name, stays.
        if (SessionReview.IsInAlternativeDirectory(move.To) && slot != "alternative") return false;

        var primary = _store.Find(session, baseName, "primary");
        var alternative = _store.Find(session, baseName, "alternative");
        var row = slot == "alternative" ? alternative : primary;

        // Without a state row for the slot, the new name would carry no state.
        if (row is null) return false;

        // The claim wins over the stored state. Changing the state clears the decision time, and
        // both slots are written together.
        if (row.ReviewState != claim!.State)
        {
            row.ReviewState = claim.State;
            row.DecidedAt = null;
            _store.SetRows(session, baseName, primary, alternative);
        }

        // A primary without its mirror would be downgraded on the spot
        // the next time the folder is synced.
        if (slot != "primary") return true;
        // The mirror is written only when it differs. The check after the write decides the
        // result, so a write that does not take leaves the name unchanged.
        if (!_review.MirrorMatches(directory, baseName))
            _review.WriteMirror(directory, baseName);
        return _review.MirrorMatches(directory, baseName);
    }

    // A dead reference cannot say who the track is. The index below is
    // the session's index.csv.
    private void UpdateReferences(string directory, string baseName, Move move)
    {
        var session = SessionName(directory);
        // The slot rows store names in RelativeName's form, so the old path is compared in that
        // form.
        var from = RelativeName(move.From);

        var primary = _store.Find(session, baseName, "primary");
        var alternative = _store.Find(session, baseName, "alternative");
        var retired = SessionReview.IsInAlternativeDirectory(move.To);

        // The alternative row follows its file; moved out of the
        // alternative directory it becomes the primary.
        if (alternative is not null && Same(alternative.RelativePath, from))
        {
            // The row follows its file whether the file stays in the alternative directory or
            // leaves it.
            alternative.RelativePath = RelativeName(move.To);
            if (!retired)
            {
                // The alternative takes over as primary.
                alternative.Slot = "primary";
                // The old primary row is dropped from this write. The manifest keeps a copy of it
                // for Revert.
                primary = alternative;
                alternative = null;
            }

            _store.SetRows(session, baseName, primary, alternative);
        }
        else if (!retired && primary is not null && Same(primary.RelativePath, from))
        {
            // A primary is repathed only when the file stays outside the alternative directory and
            // the row named the old file.
            primary.RelativePath = RelativeName(move.To);
            _store.SetRows(session, baseName, primary, alternative);
        }

        // A failed mirror throws IOException. Finish catches it, so the row ends at prefix:renamed
        // with "refs".
        if (!retired && primary is not null)
        {
            _review.WriteMirror(directory, baseName);
            if (!_review.MirrorMatches(directory, baseName))
                throw new IOException("the sidecar did not take the new name: " + baseName);
        }

        // Every index line and every source with the old path moves; none is restricted to a
        // recorded set here.
        IndexOf(directory).Repath(move.From, move.To);
        RepathSources(move.From, move.To, null);
    }

    private void RepathSources(string from, string to, IReadOnlyCollection<long>? only)
    {
        // The same path spelled differently must not slip through a
        // second way.
        var wanted = AudioRemoval.LockKey(Path.GetFullPath(from));
        using var db = _audio.OpenDb();
        // All sources with a path are loaded and compared in memory. The id filter applies only
        // when Revert passes its recorded ids.
        var sources = db.TrackSources.Where(s => s.FilePath != null).AsEnumerable()
            .Where(s => (only is null || only.Contains(s.Id))
                     && AudioRemoval.LockKey(Path.GetFullPath(s.FilePath!)) == wanted)
            .ToList();
        // Returns before SaveChanges when nothing matches.
        if (sources.Count == 0) return;

        // The new path is stored exactly as given.
        foreach (var source in sources) source.FilePath = to;
        db.SaveChanges();
    }

    // ---- recovery --------------------------------------------------------

    public IReadOnlyList<PrefixItem> Recover()
    {
        var rendered = new List<PrefixItem>();

        // Each pending row is settled by what exists on disk now, not by the step it last reached.
        foreach (var row in _audio.PendingRenames())
        {
            var to = row.DestinationPath;
            // Rows without a destination are left as they are.
            if (to is null) continue;

            var directory = Path.GetDirectoryName(row.Path)!;
            // The base name comes from the coded source path, which is the name the row was opened
            // under.
            var baseName = StatePrefix.BaseNameOf(row.Path);
            var move = new Move(row.Path, to);
            var hasFrom = File.Exists(move.From);
            var hasTo = File.Exists(move.To);

            // Both files present means collision and neither means missing. Only the target
            // present means the move happened, so the references are finished. Only the source
            // present with the row still planned means the rename restarts. Only the source
            // present with the row past planned ends as missing.
            var resolved = hasFrom && hasTo ? End(row.Id, "prefix:conflict", "collision")
                : !hasFrom && !hasTo ? End(row.Id, "prefix:missing", "missing")
                : hasTo ? _review.Locked(directory, () => Finish(row.Id, directory, baseName, move))!
                : row.State != "planned" ? End(row.Id, "prefix:missing", "missing")
                : Continue_();

            // A Finish that succeeds returns null, so a fully settled rename adds nothing to the
            // list.
            if (resolved is not null) rendered.Add(Item(resolved, directory, baseName));

            // A storage failure here is about this one track, not the
            // rest of the recovery.
            string Continue_()
            {
                try
                {
                    // The sync comes first so that PrepareState reads the claims as they stand
                    // after the crash.
                    _review.Sync(directory);
                    return Continue(row.Id, directory, baseName, move)!;
                }
                catch (Exception e) when (IsStorageFailure(e))
                {
                    return End(row.Id, "prefix:state", "state");
                }
            }
        }

        return rendered;
    }

    // ---- rollback --------------------------------------------------------

    public static PrefixManifest ReadManifest(string path)
    {
        // Throws JsonException when the entries or the copy path are absent, or when the text is a
        // JSON null.
        var manifest = JsonSerializer.Deserialize<PrefixManifest>(File.ReadAllText(path), Json);
        if (manifest?.Entries is null || manifest.DatabaseCopy is null)
            throw new JsonException("not a list of renamed files: " + path);
        return manifest;
    }

    // Matching is an exact comparison of the copy's folder against the
    // current database folder.
    public string? ForeignList(PrefixManifest manifest)
    {
        using var db = _audio.OpenDb();
        // The connection is opened before DataSource is read so that it gives the database file's
        // path.
        db.Database.OpenConnection();
        var data = Path.GetDirectoryName(db.Database.GetDbConnection().DataSource)!;
        var copy = Path.GetDirectoryName(manifest.DatabaseCopy)!;
        // The comparison is exact and ordinal, so the same folder spelled differently counts as
        // foreign. The message names both folders.
        return string.Equals(data, copy, StringComparison.Ordinal) ? null
            : $"Ta lista należy do innych danych: przy przemianowaniu kopia bazy powstała w {copy}, " +
              $"a teraz baza leży w {data}. " +
              "Powrót z listą skopiowaną razem z danymi zmieniłby nazwy plików w tamtym katalogu.";
    }

    public PrefixReport Revert(string manifestPath)
    {
        var manifest = ReadManifest(manifestPath);

        // Before anything else: nothing is touched under a list the
        // library does not own. The check is deliberately ahead of the
        // copy - a list brought here must not write into this database's
        // folder at all.
        if (ForeignList(manifest) is { } foreign)
            throw new InvalidOperationException(foreign);

        string copy;
        try
        {
            // A storage failure here stops the rollback before anything moves. Every entry counts
            // as skipped and no copy path is reported.
            BeforeDatabaseCopy?.Invoke();
            using var db = _audio.OpenDb();
            copy = DatabaseBackup.WriteBeforeRevert(db, _time.GetUtcNow());
        }
        catch (Exception e) when (IsStorageFailure(e))
        {
            return new(manifest.Entries.Count, 0, manifest.Entries.Count, false, true, manifestPath, e.Message, [], 0, null);
        }

        // Called after the copy and before unfinished renames are closed.
        _audio.AbandonPrefixReverts();

        // What was renamed, but never got its references updated.
        var settled = CloseUnfinished(manifest);

        var items = new List<PrefixItem>();
        var total = manifest.Entries.Count;
        var undone = 0;
        var underOldName = 0;

        // Entries are undone in the reverse of the order they were written.
        foreach (var entry in manifest.Entries.AsEnumerable().Reverse())
        {
            var directory = Path.GetDirectoryName(entry.From)!;
            // An entry whose references could not be finished is reported as "refs" and not moved
            // back.
            var settle = settled.Contains(PathKey(entry.From)) ? "refs"
                : _review.Locked(directory, () => RevertOne(directory, entry));
            if (settle is null) undone++;
            else if (settle == UnderOldName) underOldName++;
            else items.Add(Item(settle, directory, entry.TrackBaseName));
        }

        // Skipped entries are those neither undone nor left under the old name. For example, 5
        // entries with 3 undone and 1 under the old name give 2 skipped.
        return new(total, undone, total - undone - underOldName, false, false,
            manifestPath, null, items, underOldName, copy);
    }

    // Renames from this list still left open are finished or called off
    // before the list is rolled back.
    private HashSet<string> CloseUnfinished(PrefixManifest manifest)
    {
        // Only pending rows whose source and target keys both match one manifest entry are closed
        // here.
        var done = manifest.Entries.Select(e => (PathKey(e.From), PathKey(e.To))).ToHashSet();
        var settled = new HashSet<string>(StringComparer.Ordinal);

        foreach (var row in _audio.PendingRenames())
        {
            if (row.DestinationPath is not { } to) continue;
            if (!done.Contains((PathKey(row.Path), PathKey(to)))) continue;

            // If the target is missing or the source is still there, the file never moved, so the
            // row is called off and the entry is reverted normally.
            if (!File.Exists(to) || File.Exists(row.Path))
            {
                // Not moved; the rename is called off.
                _audio.EndRename(row.Id, "interrupted",
                    "prefix:called_off");
                continue;
            }

            var directory = Path.GetDirectoryName(row.Path)!;
            // A non-null result from Finish means the references failed, so the entry is held back
            // from Revert. A rename that finishes is undone like any other entry.
            if (_review.Locked(directory, () =>
                    Finish(row.Id, directory, StatePrefix.BaseNameOf(row.Path),
                        new Move(row.Path, to))) is not null)
                settled.Add(PathKey(row.Path));
        }

        return settled;
    }

    // "under_old_name": the file stands under its old name, but the
    // state has not been given back.
    private const string UnderOldName = "under_old_name";

    // null: the name is back where it was, otherwise the reason the
    // entry was not rolled back.
    private string? RevertOne(string directory, PrefixEntry entry)
    {
        var hasFrom = File.Exists(entry.From);
        var hasTo = File.Exists(entry.To);
        // With both names taken, moving back would overwrite one of them.
        if (hasFrom && hasTo) return "collision";
        if (!hasFrom && !hasTo) return "missing";

        var session = entry.Session;
        var primary = _store.Find(session, entry.TrackBaseName, "primary");
        var alternative = _store.Find(session, entry.TrackBaseName, "alternative");

        // True when a second copy left the alternative directory to become the primary.
        var retired = entry.Slot == "alternative" && !SessionReview.IsInAlternativeDirectory(entry.To);
        // The slot row must equal the after state. For a promoted copy, that means the primary
        // row, with the alternative slot still empty.
        var sameState = Matches(entry.Slot == "alternative" && !retired ? alternative : primary, entry.After)
                     && (!retired || alternative is null);

        if (hasTo)
        {
            var file = new FileInfo(entry.To);
            // Size, write time and header hash must all match before the file is moved back.
            if (file.Length != entry.Size || file.LastWriteTimeUtc != entry.ModifiedUtc
                || HeaderHash(entry.To) != entry.HeaderHash)
                return "changed";	// Somebody changed the file - not the state's

            if (!sameState) return "decided";	// A decision came afterwards: it stays

            // The move back gets its own row, so a crash here shows up in PendingRenames.
            var id = _audio.BeginRename(RemovalKind.PrefixRevert, session, entry.TrackBaseName, entry.To, entry.From);
            if (id is null) return "locked";
            try
            {
                _audio.MoveRenamed(entry.To, entry.From);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return End(id, "prefix:locked", "locked");
            }
            // The state is restored below only after the file is back.
            _audio.EndRename(id, "done", "prefix:done");
        }
        else if (!sameState)
        {
            // Already back under the old name, but decided since: the
            // decision is not touched.
            var sent = entry.Slot == "alternative" ? alternative : primary;
            // The file is already under its old name. It counts as under the old name if its slot
            // already holds the recorded before state, and as decided otherwise.
            return Matches(sent, entry.Before) ? UnderOldName : "decided";
        }

        try
        {
            // Both slots in one write. The replaced primary comes back
            // too when the alternative returns to its directory.
            var before = Row(session, entry.TrackBaseName, entry.Slot, entry.Before);
            if (entry.Slot == "primary") primary = before;
            else
            {
                alternative = before;
                if (retired)
                {
                    var replaced = entry.ReplacedPrimary;
                    // With no recorded replaced primary, the primary slot is written empty.
                    primary = replaced is not null
                        ? Row(session, entry.TrackBaseName, "primary", replaced) : null;
                }
            }
            // Both slots are written in one call.
            _store.SetRows(session, entry.TrackBaseName, primary, alternative);

            // The mirror is rewritten only when the slot being restored is the primary, or when
            // the primary is restored alongside a promoted second copy.
            if (primary is not null && (entry.Slot == "primary" || retired))
                _review.WriteMirror(directory, entry.TrackBaseName);

            // Recognised by the lines and sources recorded in the list,
            // not by what is in them now.
            IndexOf(directory).Repath(entry.To, entry.From, entry.IndexLines);
            // Only the source ids recorded in the manifest are moved back.
            RepathSources(entry.To, entry.From, entry.TrackSources);
        }
        catch (Exception e) when (IsStorageFailure(e))
        {
            // File and index may already be back - only the state fix
            // or a retry say who stands where.
            return "refs";
        }

        // When the file was already under its old name, only the state was restored, so the entry
        // is counted as under the old name.
        return hasTo ? null : UnderOldName;
    }

    // ---- helpers ----------------------------------------------------------

    private static PrefixRow Copy(SessionTrackState row)
        => new(row.ReviewState, row.DecidedAt, row.RelativePath, row.AttemptId, row.StateChangedAt);

    // The row as it will stand after the rename: a changed state drops
    // the decision time, and a path that named the old file names the
    // new one.
    private static PrefixRow Renamed(string directory, PrefixRow before, string state, Move move)
        => before with
        {
            State = state,
            DecidedAt = state == before.State ? before.DecidedAt : null,
            RelativePath = Same(before.RelativePath, RelativeName(move.From))
                ? RelativeName(move.To) : before.RelativePath,
        };

    /// <summary>
    /// Keys are stored as lock keys so that Find matches them whatever their spelling.
    /// </summary>
    private static SessionTrackState Row(string session, string track, string slot, PrefixRow row) => new()
    {
        SessionName = AudioRemoval.LockKey(session),
        TrackBaseName = AudioRemoval.LockKey(track),
        Slot = slot,
        ReviewState = row.State,
        DecidedAt = row.DecidedAt,
        RelativePath = row.RelativePath,
        AttemptId = row.AttemptId,
        StateChangedAt = row.ChangedAt
    };

    /// <summary>
    /// A null path matches only a null expected path. Otherwise the two compare under the lock key,
    /// with a missing expected path taken as empty.
    /// </summary>
    private static bool Matches(SessionTrackState? row, PrefixRow expected)
        => row is not null
        && row.ReviewState == expected.State
        && row.StateChangedAt == expected.ChangedAt
        && (row.RelativePath is null
            ? expected.RelativePath is null
            : Same(row.RelativePath, expected.RelativePath ?? ""));

    /// <summary>
    /// A null relative path never counts as the same name.
    /// </summary>
    private static bool Same(string? relativePath, string name)
        => relativePath is not null && AudioRemoval.LockKey(relativePath) == AudioRemoval.LockKey(name);

    // The way the state list names a track under a slot: the bare file
    // name, with the alternative directory's form when that is where it
    // stands.
    private static string RelativeName(string path)
        => SessionReview.IsInAlternativeDirectory(path)
            ? SessionReview.AlternativeName(Path.GetFileName(path))
            : Path.GetFileName(path);

    /// <summary>
    /// A new service is created for each call, pointed at the folder's own index.
    /// </summary>
    private static DownloadIndexService IndexOf(string directory)
        => new(Path.Combine(directory, "index.csv"));

    /// <summary>
    /// The trailing separator is trimmed so that a folder path ending in one still yields its last
    /// folder name.
    /// </summary>
    private static string SessionName(string directory)
        => Path.GetFileName(Path.TrimEndingDirectorySeparator(directory));

    /// <summary>
    /// Full paths under the lock key, so two spellings of one path compare equal.
    /// </summary>
    private static string PathKey(string path) => AudioRemoval.LockKey(Path.GetFullPath(path));

    private static string DirectoryKey(string directory)
        => AudioRemoval.LockKey(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)));

    /// <summary>
    /// The file count is always 0 here. Only Skipped fills it in.
    /// </summary>
    private static PrefixItem Item(string reason, string directory, string baseName)
        => new(reason, SessionName(directory), baseName, 0);

    // The first 64 KiB - what a change to the file might have touched
    // has to be in the header the tags are read from.
    private static string HeaderHash(string path)
    {
        // Only this first block is hashed, so a change past it and within the same size and write
        // time goes unnoticed.
        var buffer = new byte[65536];
        using var file = File.OpenRead(path);
        // A file shorter than the buffer is hashed over the bytes it has.
        var read = file.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        return Convert.ToHexString(SHA256.HashData(buffer.AsSpan(0, read)));
    }

    // A file that has been deleted or locked away is not this tool's
    // bug - it is said in the list and left out of the state, not
    // thrown all the way up to the user interface.
    private static bool IsStorageFailure(Exception e)
        => e is IOException or UnauthorizedAccessException or SqliteException or DbUpdateException;

    /// <summary>
    /// Code is null for a file whose name carries no code.
    /// </summary>
    private sealed record Candidate(string Path, string BaseName, string? Code);

    private sealed record Move(string From, string To);

    /// <summary>
    /// Skip is null for a group to be renamed. Prefixed counts the coded files even when the group
    /// is skipped.
    /// </summary>
    private sealed record Group(string Directory, string BaseName, IReadOnlyList<Move> Moves,
        string? Skip, int Prefixed);
}
