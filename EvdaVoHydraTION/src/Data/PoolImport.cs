/*
 * Creates a pool session from normalised CSV rows and answers related pool questions. An import
 * first reserves its final folder by creating a uniquely named temp folder and renaming it. Then,
 * inside the process-wide single-holder gate, it writes the session row and its numbered entries
 * in one Serializable transaction. The session.json snapshot is written only after the gate is
 * released. IsTakenAsync counts a name as taken if either the database or the disk holds it,
 * comparing by AudioRemoval.LockKey. TryDeleteEmpty does all cleanup and only ever removes empty
 * folders.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Data.Sqlite;
using System.Data;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Data;

/// <summary>Create a pool session from a normalised CSV</summary>
public static class PoolImport
{
    public enum Outcome { Created, NameTaken, Failed }

    /// <summary>
    /// NothingSaved is true when no session row was committed and no folder was left behind; it is
    /// false on Created and whenever cleanup of the reserved folder failed.
    /// </summary>
    public sealed record Result(Outcome Outcome, string FolderName, int Entries, bool NothingSaved,
        string? Error = null);

    public const string TempPrefix = ".hydration-new-";
    public const string CsvSourcePrefix = "csv:";
    /// <summary>
    /// Static, so every import in the process shares it; the count of 1 lets only one
    /// CreateSessionFromCsvAsync call reach the folder rename and database write at a time.
    /// </summary>
    internal static readonly SemaphoreSlim Gate = new(1, 1);
    public static readonly TimeSpan GateTimeout = TimeSpan.FromSeconds(60);
    public const int ImportCommandTimeoutSeconds = 10;

    /// <summary>
    /// Path.GetFileName drops any directory part, so "/tmp/list.csv" stores "csv:" followed by the
    /// cleaned "list.csv", capped at 255 by the cleaner.
    /// </summary>
    public static string SeededFromCsv(string sourceFileName)
        => CsvSourcePrefix + IncomingNameCleaner.Clean(Path.GetFileName(sourceFileName), 255);
    public static bool IsFromCsv(string? seededFrom) => seededFrom != null && seededFrom.StartsWith(CsvSourcePrefix, StringComparison.Ordinal);
    /// <summary>
    /// Strips the prefix, so "csv:list.csv" gives "list.csv"; any value without the ordinal "csv:"
    /// prefix, or null, gives null.
    /// </summary>
    public static string? CsvFileNameForDisplay(string? seededFrom) => IsFromCsv(seededFrom) ? seededFrom![CsvSourcePrefix.Length..] : null;

    // A row in PoolSessions for this folder, or a matching folder on disk (covers the
    // window between the folder rename and the DB commit)
    public static async Task<bool> IsTakenAsync(DownloaderDbContext db, string root, string folderName, CancellationToken ct = default)
    {
        var key = AudioRemoval.LockKey(folderName);
        if (await db.PoolSessions.AnyAsync(s => s.FolderKey == key, ct)) return true;
        // Disk folders are matched by their derived key rather than their exact name, so any
        // folder that maps to the same key also blocks the name.
        return Directory.Exists(root) && Directory.EnumerateDirectories(root)
            .Any(d => AudioRemoval.LockKey(Path.GetFileName(d)) == key);
    }

    public static async Task<string> SuggestFreeNameAsync(DownloaderDbContext db, string root,
        DateOnly date, string sessionName, CancellationToken ct = default)
    {
        // Tries "name (2)" through "name (999)" in order; if all 998 are taken, the GUID-suffixed
        // name is returned without a check.
        for (var i = 2; i < 1000; i++)
        {
            var candidate = ImportNames.SessionName($"{sessionName} ({i})");
            if (!await IsTakenAsync(db, root, ImportNames.SessionFolder(date, candidate), ct)) return candidate;
        }
        return ImportNames.SessionName($"{sessionName} ({Guid.NewGuid():N})");
    }

    internal static async Task ApplyImportTimeoutAsync(DownloaderDbContext db, CancellationToken ct)
    {
        // The connection is opened first so that the SQLite DefaultTimeout is set on the
        // connection the import's commands will use; SetCommandTimeout covers EF-issued commands.
        await db.Database.OpenConnectionAsync(ct);
        if (db.Database.GetDbConnection() is SqliteConnection s) s.DefaultTimeout = ImportCommandTimeoutSeconds;
        db.Database.SetCommandTimeout(ImportCommandTimeoutSeconds);
    }

    // Name check and DB write are not one atomic operation: a second import can bind
    // in between. The folder gets its FINAL name via an atomic rename BEFORE the DB
    // write, and the DB write itself is serialised (one gate holder, a Serializable
    // transaction that takes the write lock at its start, before the taken-check)
    public static async Task<Result> CreateSessionFromCsvAsync(Func<DownloaderDbContext> newDb,
        string root, DateOnly date, string sessionName,
        IReadOnlyList<PoolCsv.Row> rows, string sourceFileName, TimeProvider? time = null,
        Func<Task>? beforeCommitForTest = null, CancellationToken ct = default,
        Func<Task>? afterFolderForTest = null, Func<Task>? afterCommitForTest = null,
        TimeSpan? gateTimeoutForTest = null, Func<DownloaderDbContext,Task>? beforeCommitWithDbForTest=null)
    {
        var name = ImportNames.SessionName(sessionName);
        var folder = ImportNames.SessionFolder(date, name);
        var key = AudioRemoval.LockKey(folder);
        var sessionDir = Path.Combine(root, folder);
        var now = (time ?? TimeProvider.System).GetUtcNow();
        Directory.CreateDirectory(root);

        // On timeout nothing has touched disk or database, so NothingSaved is true; a cancelled ct
        // makes WaitAsync throw instead.
        if (!await Gate.WaitAsync(gateTimeoutForTest ?? GateTimeout, ct))
            return new Result(Outcome.Failed, folder, 0, true, "gate_timeout");

        try
        {
            await using var db = newDb();
            if (await IsTakenAsync(db, root, folder, ct))
                return new Result(Outcome.NameTaken, folder, 0, true);

            // Atomic rename FIRST (inside the gate, inside try/finally): if it
            // fails — including a collision that slipped past the check above —
            // the DB is untouched
            var tmp = Path.Combine(root, TempPrefix + Guid.NewGuid().ToString("N"));
            // Directory.Move throws IOException when the target exists. The filter treats that
            // case as a lost race only when both folders still exist, then removes the temp folder
            // and reports NameTaken. Any other failure reports Failed, with NothingSaved showing
            // whether the temp folder was removed.
            try { Directory.CreateDirectory(tmp); Directory.Move(tmp, sessionDir); }
            catch (IOException) when (Directory.Exists(sessionDir) && Directory.Exists(tmp))
            { TryDeleteEmpty(tmp); return new Result(Outcome.NameTaken, folder, 0, true); }
            catch (Exception ex) { return new Result(Outcome.Failed, folder, 0, TryDeleteEmpty(tmp), ex.Message); }

            // Becomes true only after the commit, so the first catch below handles post-commit
            // faults and the second handles only pre-commit ones.
            var dbTouched = false;
            try
            {
                if (afterFolderForTest != null) await afterFolderForTest();
                await ApplyImportTimeoutAsync(db, ct);
                await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
                // The check is repeated inside the transaction, because the earlier check ran
                // without it and another writer could have committed in between.
                if (await db.PoolSessions.AnyAsync(s => s.FolderKey == key, ct))
                {
                    await tx.RollbackAsync();
                    // The renamed folder is still empty here, so it is removed and NothingSaved is
                    // true unless that removal fails.
                    return new Result(Outcome.NameTaken, folder, 0, TryDeleteEmpty(sessionDir));
                }

                var session = new PoolSession
                {
                    FolderKey = key,
                    FolderName = folder,
                    SeededAt = now,
                    SeededFrom = SeededFromCsv(sourceFileName)
                };
                db.PoolSessions.Add(session);
                // Saved on its own first so session.Id holds the generated key before the entries
                // reference it.
                await db.SaveChangesAsync(ct);

                var position = 0;
                foreach (var r in rows)
                {
                    db.PoolEntries.Add(new PoolEntry
                    {
                        PoolSessionId = session.Id,
                        Position = ++position,
                        Title = r.Title,
                        Artist = string.IsNullOrEmpty(r.Artist) ? null : r.Artist,
                        DurationMs = r.Duration.HasValue ? (int)r.Duration.Value.TotalMilliseconds : null,
                        // The CSV's own founding label
                        Source = "csv",
                        AddedAt = now
                    });
                }
                await db.SaveChangesAsync(ct);

                if (beforeCommitForTest != null) await beforeCommitForTest();
                await (beforeCommitWithDbForTest??(_=>Task.CompletedTask))(db);
                await tx.GetDbTransaction().CommitAsync(ct);
                dbTouched = true;
                if (afterCommitForTest != null) await afterCommitForTest();
            }
            catch (Exception ex) when (dbTouched)
            {
                // Saved session must remain saved: post-commit hooks, disposal, and cleanup
                // faults must not downgrade an imported pool into a pre-commit failure/retry
                Console.WriteLine($"session from file: exception after commit ignored ({ex.GetType().Name}); session saved");
            }
            catch (Exception ex)
            {
                var clean = TryDeleteEmpty(sessionDir);
                // The reserved folder is cleaned before the error leaves. Only cancellation
                // requested through ct is rethrown; other cancellations, such as command timeouts,
                // become Failed. The uncommitted transaction is rolled back when it is disposed.
                if (ex is OperationCanceledException && ct.IsCancellationRequested) throw;
                return new Result(Outcome.Failed, folder, 0, clean, ex.Message);
            }
        }
        finally { Gate.Release(); }

        // Post-commit: the session row is saved, so a disk failure must not
        // report "nothing saved" and invite a duplicate retry
        try
        {
            // This runs after the gate is released. A failed write is swallowed and still returns
            // Created with NothingSaved false, because the database rows are already committed.
            new SessionInfo(string.Empty, name, string.Empty, now, now, false, rows.Count, null, null, null, null).Write(sessionDir);
        }
        catch (Exception) { /* session.json is a convenience snapshot */ }
        return new Result(Outcome.Created, folder, rows.Count, false);
    }

    /// <summary>Leftover ".hydration-new-*" folders are import leftovers: a crash
    /// between the atomic rename and the pool commit can strand one there.
    /// Startup sweeps them — only empty ones are removed</summary>
    public static int CleanupTempFolders(string root)
    {
        if (!Directory.Exists(root)) return 0;
        var removed = 0;
        // Only folders matching the temp prefix are visited, and non-empty ones are kept and not
        // counted.
        foreach (var tmp in Directory.EnumerateDirectories(root, TempPrefix + "*"))
            if (TryDeleteEmpty(tmp)) removed++;
        return removed;
    }

    /// <summary>Pool flow gate: the session folder must hold a seeded DB row
    /// (SeededAt set) or a playlist.json</summary>
    public static async Task<bool> PoolAvailableAsync(DownloaderDbContext db, string sessionDirectory, CancellationToken ct = default)
    {
        var key = PoolSeeder.FolderKeyOf(sessionDirectory);
        // A row counts only when SeededAt is set; otherwise a playlist.json file in the folder
        // alone makes the pool available.
        var seeded = await db.PoolSessions.AsNoTracking().AnyAsync(s => s.FolderKey == key && s.SeededAt != null, ct);
        return seeded || File.Exists(Path.Combine(sessionDirectory, "playlist.json"));
    }

    /// <summary>
    /// Returns true when the folder is absent, whether it was already missing or has just been
    /// deleted. Returns false when it holds any entry or any exception occurs, and it never deletes
    /// recursively.
    /// </summary>
    private static bool TryDeleteEmpty(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return true;
            if (Directory.EnumerateFileSystemEntries(dir).Any()) return false;
            Directory.Delete(dir);
            return !Directory.Exists(dir);
        }
        catch (Exception) { return false; }
    }
}
