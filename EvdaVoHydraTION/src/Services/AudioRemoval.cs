using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Services;

/// <summary>
/// Every operation that removes audio from a session — archiving a session, Remove, Move and the
/// prefix move of Prefixify — goes through here. Each file operation is journaled BEFORE the file is
/// touched, so an interrupted operation has to leave a trace.
///
/// The lock lives in the database, not beside the audio file. The archive trace and the file journal
/// stay in the same store.
/// </summary>
public sealed class AudioRemoval
{
    private readonly System.Func<DownloaderDbContext> _newDb;

    public const string ArchiveNoteTrash = "archive:trash";
    public const string ArchiveNotePermanent = "archive:permanent";
    public const string TraceNotSaved = "trace_not_saved";

    public AudioRemoval(string databasePath) : this(() =>
    {
        var context = new DownloaderDbContext(databasePath);
        context.ConfigureConnection();
        return context;
    })
    {
    }

    public AudioRemoval(System.Func<DownloaderDbContext> newDb)
    {
        _newDb = newDb;
    }

    internal System.Action<string>? BeforeFileOperation { get; set; }

    // Lock keys are compared on NFC after lowercasing.
    public static string LockKey(string name) => name.Normalize(NormalizationForm.FormC).ToLowerInvariant();

    private DownloaderDbContext NewDb() => _newDb();

    internal DownloaderDbContext OpenDb() => NewDb();

    public SessionReview NewReview() => new(_newDb);

    /// <summary>
    /// The busy timeout the connection actually got, read back from SQLite.
    /// </summary>
    internal int BusyTimeoutMs()
    {
        using var db = NewDb();
        using var command = db.Database.GetDbConnection().CreateCommand();
        db.Database.OpenConnection();
        command.CommandText = "PRAGMA busy_timeout";
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public bool IsLocked(string sessionName, string trackBaseName)
    {
        var session = LockKey(sessionName);
        var track = LockKey(trackBaseName);
        using var db = NewDb();
        return db.TrackLocks.Any(l => l.SessionName == session && l.TrackBaseName == track);
    }

    public bool IsManuallyAttached(string directory, string trackBaseName)
    {
        var folder = Path.GetFullPath(directory);
        var track = LockKey(trackBaseName);
        using var db = NewDb();
        return db.TrackSources
            .Where(s => s.Kind == "manual" && s.State == "materialized" && s.FilePath != null)
            .AsEnumerable()
            .Any(s => LockKey(StatePrefix.BaseNameOf(s.FilePath!)) == track &&
                      string.Equals(Path.GetDirectoryName(Path.GetFullPath(s.FilePath!)), folder,
                          StringComparison.OrdinalIgnoreCase));
    }

    public HashSet<string> LockedBaseNames(string sessionName)
    {
        var session = LockKey(sessionName);
        using var db = NewDb();
        return db.TrackLocks
            .Where(l => l.SessionName == session)
            .Select(l => l.TrackBaseName)
            .ToHashSet(StringComparer.Ordinal);
    }

    public LockChange SetLock(string sessionName, string trackBaseName, bool locked)
    {
        var session = LockKey(sessionName);
        var track = LockKey(trackBaseName);

        using var db = NewDb();
        using var transaction = db.Database.BeginTransaction(System.Data.IsolationLevel.Serializable);

        var lockRow = db.TrackLocks.FirstOrDefault(l => l.SessionName == session && l.TrackBaseName == track);
        if (locked)
        {
            // Locking refuses while a file operation on the track is still planned.
            var removalInFlight = db.FileOperations.Any(o =>
                o.SessionName == session && o.TrackBaseName == track && o.State == "planned");
            if (removalInFlight) return LockChange.Busy;
            if (lockRow is not null) return LockChange.Unchanged;

            db.TrackLocks.Add(new TrackLock
            {
                SessionName = session,
                TrackBaseName = track,
                LockedAt = DateTimeOffset.UtcNow
            });
            db.SaveChanges();
            transaction.Commit();
            return LockChange.Locked;
        }

        if (lockRow is null) return LockChange.Unchanged;
        db.TrackLocks.Remove(lockRow);
        db.SaveChanges();
        transaction.Commit();
        return LockChange.Unlocked;
    }

    /// <summary>One file of a track.</summary>
    public RemovalOutcome Remove(string sessionName, string path, RemovalKind kind) =>
        RemoveMany(sessionName, StatePrefix.BaseNameOf(path), new[] { path }, Array.Empty<string>(), kind);

    /// <summary>
    /// Every audio file of one track plus its companions, all journaled as planned before any file is
    /// touched. When a trash is given, only the <paramref name="audioPaths"/> go to it; the companions
    /// are deleted.
    /// </summary>
    public RemovalOutcome RemoveMany(string sessionName, string trackBaseName,
        IReadOnlyList<string> audioPaths, IReadOnlyList<string> companions, RemovalKind kind,
        Services.ISystemTrash? trash = null)
    {
        var session = LockKey(sessionName);
        var track = LockKey(trackBaseName);
        var trashGroup = Guid.NewGuid().ToString("N");
        var rowIds = new List<string>();

        using (var db = NewDb())
        using (var transaction = db.Database.BeginTransaction(System.Data.IsolationLevel.Serializable))
        {
            var lockRow = db.TrackLocks.Any(l => l.SessionName == session && l.TrackBaseName == track);
            if (lockRow)
            {
                db.FileOperations.Add(Row($"{trashGroup}#0", kind, session, track,
                    audioPaths.FirstOrDefault() ?? "", null, "skipped_locked", "locked"));
                db.SaveChanges();
                transaction.Commit();
                return new RemovalOutcome(RemovalResult.SkippedLocked, null);
            }

            var ordinal = 0;
            foreach (var path in audioPaths.Concat(companions))
            {
                var rowId = $"{trashGroup}#{ordinal++}";
                rowIds.Add(rowId);
                db.FileOperations.Add(Row(rowId, kind, session, track, path, null, "planned", null));
            }
            db.SaveChanges();
            transaction.Commit();
        }

        try
        {
            BeforeFileOperation?.Invoke(track);
            return Execute(rowIds, audioPaths.Concat(companions).ToList(), null, trash, audioPaths.Count);
        }
        finally
        {
            // An exception below Execute must not leave planned rows behind for RecoverInterrupted
            // to report next start.
            SettleUnfinished(rowIds);
        }
    }

    /// <summary>
    /// Phantom conversion of one track: the sidecar is marked phantom, then the audio files are deleted
    /// under the journal. If any audio file survives, the marker is cleared again; otherwise the
    /// provider fragments are dropped from the sidecar and the analysis file is removed.
    /// </summary>
    public RemovalOutcome MakePhantom(string sessionName, string trackBaseName,
        IReadOnlyList<string> audioPaths, string sidecarPath, TrackMetadata fallback)
    {
        if (audioPaths.Count == 0) return new RemovalOutcome(RemovalResult.Missing, null);
        var session = LockKey(sessionName);
        var track = LockKey(trackBaseName);
        var group = Guid.NewGuid().ToString("N");
        var rowIds = new List<string>();

        using (var db = NewDb())
        using (var transaction = db.Database.BeginTransaction(System.Data.IsolationLevel.Serializable))
        {
            if (db.TrackLocks.Any(l => l.SessionName == session && l.TrackBaseName == track))
            {
                db.FileOperations.Add(Row($"{group}#0", RemovalKind.ManualPhantom, session, track,
                    audioPaths[0], null, "skipped_locked", "locked"));
                db.SaveChanges();
                transaction.Commit();
                return new RemovalOutcome(RemovalResult.SkippedLocked, null);
            }
            foreach (var path in audioPaths)
            {
                var rowId = $"{group}#{rowIds.Count}";
                rowIds.Add(rowId);
                db.FileOperations.Add(Row(rowId, RemovalKind.ManualPhantom, session, track, path,
                    null, "planned", null));
            }
            db.SaveChanges();
            transaction.Commit();
        }

        RemovalOutcome result;
        try
        {
            var current = (TrackMetadata.Read(sidecarPath) ?? fallback) with { FileState = "phantom" };
            current.Write(sidecarPath);
            BeforeFileOperation?.Invoke(track);
            result = Execute(rowIds, audioPaths, null);
        }
        finally
        {
            SettleUnfinished(rowIds);
            if (audioPaths.Any(File.Exists)) ClearPhantomMarker(sidecarPath);
        }
        if (audioPaths.Any(File.Exists)) return result;

        try
        {
            var current = TrackMetadata.Read(sidecarPath);
            if (current is not null)
                (current with { Providers = current.Providers.ToDictionary(p => p.Key, p => p.Value with { Fragment = null }) }).Write(sidecarPath);
            File.Delete(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(audioPaths[0]))!,
                StatePrefix.BaseNameOf(audioPaths[0]) + ".analysis.json"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return new RemovalOutcome(RemovalResult.Removed, null);
    }

    // Drops the phantom marker from the sidecar; a sidecar that cannot be read or written is left as it is.
    private static void ClearPhantomMarker(string sidecarPath)
    {
        try
        {
            var current = TrackMetadata.Read(sidecarPath);
            if (current is not null && current.FileState == "phantom")
                (current with { FileState = null }).Write(sidecarPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Move is removal at the source with a destination — the same journal row shape, so an
    /// interrupted move is traceable the way an interrupted archive is.
    /// </summary>
    public RemovalOutcome Move(string sessionName, string sourcePath, string destinationPath, RemovalKind kind)
    {
        var session = LockKey(sessionName);
        var track = LockKey(StatePrefix.BaseNameOf(sourcePath));
        var rowId = $"{Guid.NewGuid():N}#0";

        using (var db = NewDb())
        using (var transaction = db.Database.BeginTransaction(System.Data.IsolationLevel.Serializable))
        {
            var lockRow = db.TrackLocks.Any(l => l.SessionName == session && l.TrackBaseName == track);
            if (lockRow)
            {
                db.FileOperations.Add(Row(rowId, kind, session, track, sourcePath, destinationPath, "skipped_locked", "locked"));
                db.SaveChanges();
                transaction.Commit();
                return new RemovalOutcome(RemovalResult.SkippedLocked, null);
            }
            db.FileOperations.Add(Row(rowId, kind, session, track, sourcePath, destinationPath, "planned", null));
            db.SaveChanges();
            transaction.Commit();
        }

        try
        {
            BeforeFileOperation?.Invoke(track);
            return Execute(new[] { rowId }, new[] { sourcePath }, new[] { destinationPath });
        }
        finally
        {
            SettleUnfinished(new[] { rowId });
        }
    }

    private RemovalOutcome Execute(IReadOnlyList<string> rowIds,
        IReadOnlyList<string> paths, IReadOnlyList<string>? destinations, ISystemTrash? trash = null,
        int trashFirst = 0)
    {
        var outcome = new RemovalOutcome(RemovalResult.Missing, null);
        var anyDone = false;
        for (var i = 0; i < paths.Count; i++)
        {
            string state;
            string? note = null, destination = null;
            try
            {
                if (!File.Exists(paths[i]))
                {
                    state = "missing";
                }
                else if (trash is not null && i < trashFirst)
                {
                    var trashed = trash.MoveToTrash(paths[i]);
                    if (trashed.Outcome != TrashOutcome.Trashed)
                        throw new IOException(trashed.Outcome == TrashOutcome.NoTrash ? "no_trash" : trashed.Error ?? "trash_failed");
                    anyDone = true;
                    destination = trashed.TrashedPath;
                    note = "trash";
                    state = "done";
                }
                else
                {
                    if (destinations is null) File.Delete(paths[i]);
                    else File.Move(paths[i], destinations[i]);
                    state = "done";
                    anyDone = true;
                }
            }
            catch (Exception e)
            {
                state = "failed";
                note = e.Message;
                outcome = new RemovalOutcome(RemovalResult.Failed, e.Message, paths[i]);
            }

            Finish(rowIds[i], state, note, destination);
            if (state == "failed")
            {
                // Record the remainder as not attempted so the journal falls out of the plan cleanly
                for (var j = i + 1; j < rowIds.Count; j++)
                    Finish(rowIds[j], "interrupted", "aborted_after_failure");
                break;
            }
        }
        return outcome.Result == RemovalResult.Failed
            ? outcome
            : new RemovalOutcome(anyDone ? RemovalResult.Removed : RemovalResult.Missing, null);
    }

    private void SettleUnfinished(IReadOnlyList<string> rowIds)
    {
        // settling must never mask the original exception, so a failed connection is not rethrown
        try
        {
            using var db = NewDb();
            foreach (var row in db.FileOperations.Where(o => rowIds.Contains(o.Id) && o.State == "planned").ToList())
            {
                row.State = "interrupted";
                row.Note = "aborted_by_exception";
                row.FinishedAt = DateTimeOffset.UtcNow;
            }
            db.SaveChanges();
        }
        catch (Exception)
        {
        }
    }

    private void Finish(string rowId, string state, string? note, string? destination = null,
        ArchiveRemoval? trace = null)
    {
        using var db = NewDb();
        var row = db.FileOperations.Find(rowId);
        if (row is null) return;
        row.State = state;
        row.Note = note;
        row.FinishedAt = DateTimeOffset.UtcNow;
        if (destination is not null) row.DestinationPath = destination;
        if (trace is not null) db.ArchiveRemovals.Add(trace);
        db.SaveChanges();
    }

    public ArchiveOutcome ArchiveSessionFiles(string sessionName, IReadOnlyList<ArchiveFile> files,
        ISystemTrash trash, Func<bool>? downloadInProgress = null)
    {
        sessionName = LockKey(sessionName);
        var batch = Guid.NewGuid().ToString("N");
        var outcomes = new ArchiveFileOutcome?[files.Count];
        var rowIds = new string?[files.Count];

        using (var db = NewDb())
        using (var transaction = db.Database.BeginTransaction(System.Data.IsolationLevel.Serializable))
        {
            var lockedNames = db.TrackLocks.Where(l => l.SessionName == sessionName)
                .Select(l => l.TrackBaseName).ToHashSet(StringComparer.Ordinal);
            for (var i = 0; i < files.Count; i++)
            {
                var track = LockKey(StatePrefix.BaseNameOf(files[i].Path));
                var rowId = $"{batch}#{i}";
                if (lockedNames.Contains(track))
                {
                    db.FileOperations.Add(Row(rowId, RemovalKind.ArchiveSession, sessionName, track,
                        files[i].Path, null, "skipped_locked", "locked"));
                    outcomes[i] = new ArchiveFileOutcome(files[i].Path, ArchiveFileResult.KeptLocked, null);
                    continue;
                }
                rowIds[i] = rowId;
                // "trash" is decided after the system move; the planned row records the method intended
                // and is the trace when the process dies before the result is journaled.
                db.FileOperations.Add(Row(rowId, RemovalKind.ArchiveSession, sessionName, track,
                    files[i].Path, null, "planned",
                    files[i].PermanentConfirmed ? ArchiveNotePermanent : ArchiveNoteTrash));
            }
            db.SaveChanges();
            transaction.Commit();
        }

        var plannedIds = rowIds.Where(id => id is not null).Select(id => id!).ToList();
        var bookkeepingFailures = new List<(int index, string rowId, string note,
            string? destination, ArchiveRemoval? trace)>();
        try
        {
            var downloadStarted = false;
            for (var i = 0; i < files.Count; i++)
            {
                var rowId = rowIds[i];
                if (rowId is null) continue;
                var file = files[i];
                var track = LockKey(StatePrefix.BaseNameOf(file.Path));

                ArchiveRemoval TraceFor(string method, string? trashedPath) => new()
                {
                    Id = rowId,
                    SessionName = sessionName,
                    TrackBaseName = track,
                    FileName = Path.GetFileName(file.Path),
                    Size = file.Size,
                    ModifiedAt = new DateTimeOffset(DateTime.SpecifyKind(file.ModifiedUtc, DateTimeKind.Utc)),
                    Method = method,
                    TrashedPath = trashedPath,
                    RemovedAt = DateTimeOffset.UtcNow
                };

                // A download noticed while the operation is mid-run ends it; no further file is touched,
                // and the journal says which ones were.
                if (!downloadStarted && downloadInProgress?.Invoke() == true) downloadStarted = true;
                if (downloadStarted)
                {
                    outcomes[i] = new ArchiveFileOutcome(file.Path, ArchiveFileResult.Aborted, null);
                    TryFinish(rowId, "interrupted", "download_started");
                    continue;
                }

                try
                {
                    BeforeFileOperation?.Invoke(track);
                    var info = new FileInfo(file.Path);
                    if (!info.Exists)
                    {
                        outcomes[i] = new ArchiveFileOutcome(file.Path, ArchiveFileResult.Missing, null);
                        TryFinish(rowId, "missing", null);
                        continue;
                    }
                    if (info.Length != file.Size || info.LastWriteTimeUtc != file.ModifiedUtc)
                    {
                        outcomes[i] = new ArchiveFileOutcome(file.Path, ArchiveFileResult.KeptChanged, null);
                        TryFinish(rowId, "interrupted", "identity_changed");
                        continue;
                    }

                    var trashed = trash.MoveToTrash(file.Path);
                    if (trashed.Outcome == TrashOutcome.Trashed)
                    {
                        outcomes[i] = new ArchiveFileOutcome(file.Path, ArchiveFileResult.Trashed, trashed.TrashedPath);
                        var fileTrace = TraceFor("trash", trashed.TrashedPath);
                        if (!TryFinish(rowId, "done", ArchiveNoteTrash, trashed.TrashedPath, fileTrace))
                            bookkeepingFailures.Add((i, rowId, ArchiveNoteTrash, trashed.TrashedPath, fileTrace));
                    }
                    else if (trashed.Outcome == TrashOutcome.NoTrash && file.PermanentConfirmed)
                    {
                        File.Delete(file.Path);
                        outcomes[i] = new ArchiveFileOutcome(file.Path, ArchiveFileResult.DeletedPermanently, null);
                        var fileTrace = TraceFor("permanent", null);
                        if (!TryFinish(rowId, "done", ArchiveNotePermanent, null, fileTrace))
                            bookkeepingFailures.Add((i, rowId, ArchiveNotePermanent, null, fileTrace));
                    }
                    else
                    {
                        var note = trashed.Outcome == TrashOutcome.NoTrash ? "no_trash_not_confirmed" : trashed.Error ?? "trash_failed";
                        outcomes[i] = new ArchiveFileOutcome(file.Path, ArchiveFileResult.Failed, null, note);
                        TryFinish(rowId, "failed", note);
                    }
                }
                catch (Exception e)
                {
                    outcomes[i] ??= new ArchiveFileOutcome(file.Path, ArchiveFileResult.Failed, null, e.Message);
                    if (outcomes[i]!.Result == ArchiveFileResult.Failed)
                        TryFinish(rowId, "failed", e.Message);
                }
            }
        }
        finally
        {
            // Files already removed get their bookkeeping retried; a row that still cannot be written is
            // kept out of the settling and its outcome says the trace was not saved.
            foreach (var (i, rowId, note, destination, trace) in bookkeepingFailures)
                if (!TryFinish(rowId, "done", note, destination, trace))
                {
                    plannedIds.Remove(rowId);
                    outcomes[i] = outcomes[i]! with { Detail = TraceNotSaved };
                }
            SettleUnfinished(plannedIds);
        }
        return new ArchiveOutcome(outcomes.Select((o, i) => o ?? new ArchiveFileOutcome(files[i].Path,
            ArchiveFileResult.Failed, null, "aborted_by_exception")).ToList());
    }

    internal System.Action<string, string>? BeforeArchiveBookkeeping { get; set; }

    // Bookkeeping is tried up to three times, so a busy database does not turn a file already moved to
    // the recycle bin into a failure.
    private bool TryFinish(string rowId, string state, string? note, string? destination = null,
        ArchiveRemoval? trace = null)
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                BeforeArchiveBookkeeping?.Invoke(rowId, state);
                Finish(rowId, state, note, destination, trace);
                return true;
            }
            catch (Exception)
            {
                continue;
            }
        }
        return false;
    }

    /// <summary>
    /// The archive method still-planned archive rows of the track recorded: permanent when any of them
    /// intended it, otherwise trash; null when none is planned.
    /// </summary>
    public string? PlannedArchiveNote(string sessionName, string trackBaseName)
    {
        var session = LockKey(sessionName);
        var track = LockKey(trackBaseName);
        var kind = RemovalKind.ArchiveSession.ToString();
        using var db = NewDb();
        var notes = db.FileOperations.Where(o =>
            o.SessionName == session && o.TrackBaseName == track && o.State == "planned" && o.Kind == kind)
            .Select(o => o.Note).ToList();
        if (notes.Count == 0) return null;
        return notes.Contains(ArchiveNotePermanent) ? ArchiveNotePermanent : ArchiveNoteTrash;
    }

    public IReadOnlyList<ArchiveRemoval> ArchiveTrace(string sessionName)
    {
        var session = LockKey(sessionName);
        using var db = NewDb();
        return db.ArchiveRemovals.Where(r => r.SessionName == session).AsEnumerable()
            .OrderBy(r => r.RemovedAt).ToList();
    }

    private static FileOperation Row(string id, RemovalKind kind, string session, string baseName,
        string path, string? destination, string state, string? note) => new()
    {
        Id = id,
        Kind = kind.ToString(),
        SessionName = session,
        TrackBaseName = baseName,
        Path = path,
        DestinationPath = destination,
        State = state,
        Note = note,
        StartedAt = DateTimeOffset.UtcNow,
        FinishedAt = state == "planned" ? null : DateTimeOffset.UtcNow
    };

    /// <summary>
    /// Removes the file this program's own export created — the final copy recorded in the export
    /// record — after the user confirms the deletion. The copy must lie in the given export folder and
    /// still match the recorded hash; otherwise the removal is refused. The record is closed afterwards.
    /// </summary>
    public ExportCopyRemoval RemoveOwnExportCopy(string exportId, string exportFolder, bool confirmed)
    {
        ExportCopyRemoval Refuse(string code) => new(RemovalResult.Failed, code, false);

        if (!confirmed) return Refuse("not_confirmed");

        string ownPath, expectedHash, recordFolder;
        using (var db = NewDb())
        {
            var record = db.ExportRecords.Find(exportId);
            if (record is null) return Refuse("unknown_export");
            if (record.Target != "rekordbox" || record.State != "ready_for_import")
                return Refuse("not_ready");
            var own = EvdaVo.HydraTION.Export.ExportRunner.ParseFiles(record.CreatedFiles)
                .FirstOrDefault(f => f.Role == "final");
            if (own is null) return Refuse("not_own_copy");
            ownPath = own.Path;
            expectedHash = record.TargetHash;
            recordFolder = record.LocationNorm;
        }
        var exportDir = Path.GetDirectoryName(Path.GetFullPath(ownPath)) ?? "";
        if (EvdaVo.HydraTION.Export.ExportLocation.Normalize(exportDir, null) !=
                EvdaVo.HydraTION.Export.ExportLocation.Normalize(exportFolder, null) ||
            EvdaVo.HydraTION.Export.ExportLocation.Normalize(ownPath, null) != recordFolder)
            return Refuse("outside_export_folder");

        if (!File.Exists(ownPath))
        {
            // the copy is already gone, so the record no longer points at anything to remove
            CloseExportRecord(exportId, "own_copy_missing");
            return new ExportCopyRemoval(RemovalResult.Missing, null, false);
        }
        if (expectedHash.Length == 0 || EvdaVo.HydraTION.Export.AudioStreamHash.FileHash(ownPath) != expectedHash)
            return Refuse("not_own_copy");

        // Journaled like every other removal: the planned row first, then the delete.
        var rowId = $"{Guid.NewGuid():N}#0";
        using (var db = NewDb())
        {
            db.FileOperations.Add(Row(rowId, RemovalKind.ExportOwnCopy, "(export)",
                LockKey(Path.GetFileNameWithoutExtension(ownPath)), ownPath, null, "planned", exportId));
            db.SaveChanges();
        }
        try
        {
            var result = Execute(new[] { rowId }, new[] { ownPath }, null);
            if (result.Result == RemovalResult.Failed) return new ExportCopyRemoval(RemovalResult.Failed, "delete_failed", false);
            CloseExportRecord(exportId, "own_copy_removed");
            return new ExportCopyRemoval(result.Result, null, true);
        }
        finally
        {
            SettleUnfinished(new[] { rowId });
        }
    }

    /// <summary>
    /// Closes the export record as cancelled and records the decision taken.
    /// </summary>
    private void CloseExportRecord(string exportId, string decision)
    {
        using var db = NewDb();
        var record = db.ExportRecords.Find(exportId);
        if (record is null) return;
        record.State = "cancelled";
        record.Decision = decision;
        record.UpdatedAt = DateTimeOffset.UtcNow;
        db.SaveChanges();
    }

    public static readonly TimeSpan JournalRetention = TimeSpan.FromDays(90);

    // Places a finished download at its destination without overwriting; RemoveTemporary deletes a
    // temporary file.
    public static void PlaceDownloaded(string temporary, string destination) => File.Move(temporary, destination, overwrite: false);

    public static void RemoveTemporary(string path, string reason) => File.Delete(path);

    // Journaled prefix moves: one planned row per move, advanced step by step by the caller.

    /// <summary>Plans a prefix move and returns its row id, or null while another operation on the
    /// track is still planned.</summary>
    public string? BeginRename(RemovalKind kind, string sessionName, string trackBaseName, string from, string to)
    {
        var session = LockKey(sessionName);
        var track = LockKey(trackBaseName);
        var rowId = $"{Guid.NewGuid():N}#0";
        using var db = NewDb();
        using var transaction = db.Database.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var busy = db.FileOperations.Any(o =>
            o.SessionName == session && o.TrackBaseName == track && o.State == "planned");
        if (busy) return null;
        db.FileOperations.Add(Row(rowId, kind, session, track, from, to, "planned", RenamePlanned));
        db.SaveChanges();
        transaction.Commit();
        return rowId;
    }

    /// <summary>Notes a prefix-move row carries as the move advances.</summary>
    public const string RenamePlanned = "prefix:planned";
    public const string RenameStateOk = "prefix:state_ok";
    public const string RenameRenamed = "prefix:renamed";
    public const string RenameRefsUpdated = "prefix:refs_updated";
    public const string RenameDone = "prefix:done";
    public const string RenameCalledOff = "prefix:called_off";

    public void RenameStep(string rowId, string step)
    {
        using var db = NewDb();
        var row = db.FileOperations.Find(rowId);
        if (row is null) return;
        row.Note = step;
        db.SaveChanges();
    }

    public void EndRename(string rowId, string state, string note) => Finish(rowId, state, note);

    /// <summary>
    /// The rename step. BeforeRename lets a test interrupt it just before the file is moved.
    /// </summary>
    public void MoveRenamed(string from, string to)
    {
        BeforeRename?.Invoke(from, to);
        File.Move(from, to, overwrite: false);
    }

    internal System.Action<string, string>? BeforeRename { get; set; }

    /// <summary>
    /// Prefix moves still planned, and failed ones whose file had already been renamed, oldest first.
    /// </summary>
    public IReadOnlyList<FileOperation> PendingRenames()
    {
        var kind = RemovalKind.PrefixRename.ToString();
        using var db = NewDb();
        return db.FileOperations.AsNoTracking()
            .Where(o => o.Kind == kind && (o.State == "planned" ||
                (o.State == "failed" && o.Note == RenameRenamed)))
            .AsEnumerable().OrderBy(o => o.StartedAt).ToList();
    }

    /// <summary>
    /// Prefix reverts an earlier process left planned are recorded as interrupted.
    /// </summary>
    public void AbandonPrefixReverts()
    {
        var kind = RemovalKind.PrefixRevert.ToString();
        using var db = NewDb();
        foreach (var row in db.FileOperations.Where(o => o.Kind == kind && o.State == "planned").ToList())
        {
            row.State = "interrupted";
            row.FinishedAt = DateTimeOffset.UtcNow;
        }
        db.SaveChanges();
    }

    /// <summary>
    /// Settles rows a previous run left planned: done when the file is gone (and at its destination for
    /// a move), interrupted otherwise; the interrupted rows are returned. Settled rows older than
    /// JournalRetention are dropped.
    /// </summary>
    public IReadOnlyList<FileOperation> RecoverInterrupted()
    {
        using var db = NewDb();
        var improved = new List<FileOperation>();
        var archiveKind = RemovalKind.ArchiveSession.ToString();
        // Prefix moves are left for PendingRenames.
        var renameKind = RemovalKind.PrefixRename.ToString();
        foreach (var row in db.FileOperations.Where(o => o.State == "planned" && o.Kind != renameKind).ToList())
        {
            var sourceGone = !File.Exists(row.Path);
            var destinationPresent = row.DestinationPath is null ? sourceGone : sourceGone && File.Exists(row.DestinationPath);
            row.State = destinationPresent ? "done" : "interrupted";
            if (row.Kind == archiveKind)
            {
                row.Note = row.Note + "; " + (destinationPresent ? "recovered_after_restart" : "interrupted_by_restart");
                if (destinationPresent &&
                    !db.ArchiveRemovals.Any(r => r.Id == row.Id))
                    db.ArchiveRemovals.Add(new ArchiveRemoval
                    {
                        Id = row.Id,
                        SessionName = row.SessionName,
                        TrackBaseName = row.TrackBaseName,
                        FileName = Path.GetFileName(row.Path),
                        Size = -1,
                        ModifiedAt = DateTimeOffset.MinValue,
                        Method = "unknown",
                        TrashedPath = null,
                        RemovedAt = DateTimeOffset.UtcNow
                    });
            }
            else row.Note = destinationPresent ? "recovered_after_restart" : "interrupted_by_restart";
            row.FinishedAt = DateTimeOffset.UtcNow;
            if (!destinationPresent) improved.Add(row);
            if (!destinationPresent &&
                row.Kind == RemovalKind.ManualPhantom.ToString())
            {
                var folder = Path.GetDirectoryName(row.Path);
                if (folder is not null) ClearPhantomMarker(TrackMetadata.SidecarPath(folder, StatePrefix.BaseNameOf(row.Path)));
            }
        }
        // Only settled rows are dropped, counted from when they finished.
        var cutoff = DateTimeOffset.UtcNow - JournalRetention;
        db.FileOperations.RemoveRange(db.FileOperations.AsEnumerable()
            .Where(o => o.State != "planned" && o.FinishedAt is { } f && f < cutoff)
            .ToList());
        db.SaveChanges();
        return improved;
    }
}
